/*
 * Drives the mode's menus through a scripted player, then checks what the player's clicks did. The
 * player clicks buttons by their label text, advances frames and reads the rendered screen as
 * text. The tests check the controller's Run, the main menu's NavigationEnabled flag and the files
 * kept by RunStore. Most tests start with TestSetup.NewRun(true) and reach the mode menu through
 * TestSetup.LeaveByEscapeMenu, so they see that menu as it is after a live run. On screen a label
 * in square brackets can be clicked, and a label in parentheses is shown but Click on it returns
 * false; that is how the assertions tell an offered action from a withheld one.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TabsTeamfightTactics.Next;
using Xunit;

/// <summary>
/// The mode's own front end, played from the main menu: open and leave the mode menu, a new run,
/// continue, leave an encounter, free mode, and the saved run across a restart.
/// </summary>
public class ModeJobTests
{
    /// <summary>
    /// Counts literal occurrences of the text. Regex.Escape is needed because the labels hold
    /// square brackets, which a regex would otherwise read as a character class.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void ModeMenu_OpensFromTheInjectedEntry_TurnsNavigationOff_AndBackTurnsItOn()
    {
        var player = TestSetup.Play();
        player.Frames(60);
        // A count of exactly one after 60 frames checks that the entry is not added again as
        // frames pass.
        Assert.Equal(1, Count(player.Screen(), "[自走棋模式]"));

        Assert.True(player.Click("自走棋模式"));
        var menu = player.Screen();
        // With no run saved, the continue button is listed in parentheses, and the game's own
        // Campaign button underneath is disabled too.
        foreach (var item in new[] { "Mode menu/Title: 自走棋模式", "[新游戏] | (继续游戏) | [图鉴] | [自由模式] | [返回]", "(Campaign)" }) Assert.Contains(item, menu);
        Assert.False(MainMenuButtons.Instance.NavigationEnabled);
        // Click returns false for a disabled button, so the main menu cannot be used while the
        // mode menu covers it.
        Assert.False(player.Click("Campaign"));

        Assert.True(player.Click("返回"));
        player.Frames(30);
        var back = player.Screen();
        Assert.DoesNotContain("Mode menu", back);
        // After going back, the injected entry sits last after the game's three buttons, and all
        // four can be clicked again.
        Assert.Contains("[Campaign] | [Settings] | [Quit] | [自走棋模式]", back);
        Assert.True(MainMenuButtons.Instance.NavigationEnabled);
    }

    [Fact]
    public void NewGame_StartsRoundOneWithThreeOneCostUnits_ArchivesTheOldRun_AndIgnoresASecondClickWhileLoading()
    {
        var player = TestSetup.NewRun(true);
        var first = player.Plugin.Controller.Run;
        var screen = player.Screen();
        foreach (var item in new[] { "Run/Shop: 0 | 血量：100 | 1级", "Run/Text: 回合 1-1", "Money: 0" }) Assert.Contains(item, screen);
        Assert.Equal(3, first.Roster.Count);
        // Each starting card's unit is looked up through GameDatabase by UnitId and must cost 1;
        // the shop holds five offers.
        Assert.All(first.Roster, card => Assert.Equal(1, GameDatabase.Find(card.UnitId).Cost));
        Assert.Equal(5, first.Shop.Count);
        // Starting a run writes the save file at once, before any round is played.
        Assert.True(File.Exists(RunStore.FilePath));

        TestSetup.LeaveByEscapeMenu(player);
        Assert.True(player.Click("新游戏"));
        var second = player.Plugin.Controller.Run;
        // The button is gone at once; the controller also turns away a second start while the level loads.
        player.Plugin.Controller.NewGame();
        Assert.Same(second, player.Plugin.Controller.Run);
        player.Frames(60);
        // The first run was replaced by a new one. Its file was copied into the archive folder
        // exactly once, even though NewGame was called a second time.
        Assert.NotSame(first, second);
        Assert.Contains("回合 1-1", player.Screen());
        Assert.Single(Directory.GetFiles(Path.Combine(RunStore.DirectoryPath, "archive")));
    }

    [Fact]
    public void Continue_PaysASettledWinFirst_AndIsNotOfferedForADeadOrOutOfRangeRun()
    {
        var player = TestSetup.NewRun(true);
        var controller = player.Plugin.Controller;
        TestSetup.LeaveByEscapeMenu(player);
        var run = controller.Run;
        // A round that is settled and won, saved but not yet paid out; UpdateHud rebuilds the
        // continue label from the run.
        run.Settled = true; run.LastWon = true;
        controller.Save();
        controller.UpdateHud();
        // Click matches part of a label, and the label is built from the run's health and
        // stage-round.
        Assert.True(player.Click("继续 · 100血 · 1-1"));
        player.Frames(60);
        Assert.Contains("回合 1-2", player.Screen());
        Assert.Equal(1, run.Wins);
        // Continuing pays the pending win first: the round moves from 1-1 to 1-2, Wins becomes 1
        // and gold rises from 0 to at least 5.
        Assert.True(run.Gold >= 5);

        TestSetup.LeaveByEscapeMenu(player);
        run.Dead = true; run.Health = 0;
        controller.UpdateHud();
        // A dead run still shows its label, but in parentheses, so clicking it fails.
        Assert.Contains("(继续 · 0血 · 1-2)", player.Screen());
        Assert.False(player.Click("继续"));
        // Stage 9 round 7 lies past a FinaleStage of 5, so the label is replaced by a disabled
        // out-of-range notice.
        run.Dead = false; run.Health = 100; run.Stage = 9; run.Round = 7; run.FinaleStage = 5;
        controller.UpdateHud();
        Assert.Contains("(存档关卡超出范围)", player.Screen());
        Assert.False(player.Click("存档关卡超出范围"));
    }

    [Fact]
    public void EscapeMenuMainMenu_InAnEncounter_SavesTheBoard_OpensTheModeMenu_AndContinueResumesTheRound()
    {
        var player = TestSetup.NewRun(true);
        // Puts a card on the board at (-5, 0), so the save must carry the board position and not
        // only the bench.
        Assert.True(player.Place(-5, 0));
        player.Frames(10);
        // While the game's escape menu is open the HUD stands aside.
        Assert.True(player.Click("Menu"));
        player.Frames(30);
        // A HUD button cannot be clicked while the escape menu is up.
        Assert.False(player.Click("出售"));
        Assert.True(player.Click("Main menu"));
        player.Frames(30);

        var menu = player.Screen();
        // Leaving mid-encounter saves the run at the round it left, 1-1 at 100 health, clears
        // InEncounter and disables the main menu under the mode menu.
        Assert.Contains("[新游戏] | [继续 · 100血 · 1-1]", menu);
        Assert.Contains("(Campaign)", menu);
        Assert.False(MainMenuButtons.Instance.NavigationEnabled);
        Assert.False(player.Plugin.Controller.InEncounter);

        Assert.True(player.Click("继续"));
        player.Frames(60);
        var screen = player.Screen();
        Assert.Contains("回合 1-1", screen);
        // Three equal starting draws merge at once, so the card may be ★★.
        Assert.Matches(@"Blue \S+ ★+ at \(-5, 0\)", screen);
        // One unit on the board against the level-one limit of two.
        Assert.Contains("Units: 1 / 2", screen);
    }

    [Fact]
    public void FreeMode_StartsAnUnsavedRunWithItsOptions_ArrowsStopAtTheirBounds_AndTheMenuGetsTheSavedRunBack()
    {
        var player = TestSetup.NewRun(true);
        TestSetup.LeaveByEscapeMenu(player);
        var saved = player.Plugin.Controller.Run;
        Assert.True(player.Click("自由模式"));
        // Each option is switched on by a single click.
        foreach (var option in new[] { "无限金币", "全单位", "2星", "无限部署", "全装备" }) Assert.True(player.Click(option));
        // At the starting stage and round both down arrows are disabled and both up arrows
        // enabled.
        Assert.Contains("[▲] | (▼) | [▲] | (▼) | [开始]", player.Screen());
        // Stage up to the estimated last stage, then the round up to 7.
        for (var i = 0; i < 40; i++) player.Click("▲");
        var setup = player.Screen();
        // Forty clicks bring both values to their maximum, so the up arrows turn disabled and the
        // down arrows enabled.
        Assert.Contains("(▲) | [▼] | (▲) | [▼] | [开始]", setup);
        Assert.Contains("Free mode settings/Text: " + FinaleRules.EstimatedLastStage, setup);

        Assert.True(player.Click("开始"));
        player.Frames(60);
        var run = player.Plugin.Controller.Run;
        var screen = player.Screen();
        // Carriage returns are stripped so that "Units: 0" followed by a newline matches whatever
        // line ending the screen text uses.
        foreach (var item in new[] { "Run/Shop: ∞", "回合 " + FinaleRules.EstimatedLastStage + "-7", "Money: ∞", "Units: 0\n", "★★ ×1]" }) Assert.Contains(item, screen.Replace("\r", ""));
        Assert.True(run.FreeMode);
        // The all-units option gives one card per shop-eligible unit with a positive NativeCost
        // for each selected star level. The default 1★ plus the 2★ option makes two levels, hence
        // twice the count.
        Assert.Equal(GameDatabase.Units.Count(u => u.ShopEligible && u.NativeCost > 0) * 2, run.Roster.Count);
        // The all-gear option gives three of every catalog item.
        Assert.Equal(GearCatalog.All.Count() * 3, run.Gear.Count);

        TestSetup.LeaveByEscapeMenu(player);
        // Leaving free mode brings back the saved campaign run, compared card by card by Token.
        Assert.Contains("[继续 · 100血 · 1-1]", player.Screen());
        Assert.Equal(saved.Roster.Select(c => c.Token), player.Plugin.Controller.Run.Roster.Select(c => c.Token));
    }

    [Fact]
    public void SavedRun_IsShownInContinueAfterARestart_WithItsFinaleStage()
    {
        var player = TestSetup.NewRun(true);
        var run = player.Plugin.Controller.Run;
        run.Stage = 6; run.Round = 3; run.FinaleStage = 6;
        player.Plugin.Controller.Save();
        // NewRun already saved once, so this second save leaves a backup beside the main file.
        Assert.True(File.Exists(RunStore.FilePath + ".bak"));

        // Host.Player.Start begins a new session that reads the run back from disk. The matching
        // tokens and FinaleStage show the whole run was reloaded.
        var again = Host.Player.Start();
        Assert.True(again.Click("自走棋模式"));
        Assert.Contains("[继续 · 100血 · 6-3]", again.Screen());
        Assert.Equal(run.Roster.Select(c => c.Token), again.Plugin.Controller.Run.Roster.Select(c => c.Token));
        Assert.Equal(6, again.Plugin.Controller.Run.FinaleStage);
    }
}
