using System;
using System.IO;
using System.Runtime.CompilerServices;

// The stand-in engine is one global world, so tests must not run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        // Application.persistentDataPath in the stand-in reads TABS_TFT_DATA.
        Environment.SetEnvironmentVariable("TABS_TFT_DATA", NewTempFolder());
        if (TabsTeamfightTactics.Next.MainPlugin.Log == null)
            TabsTeamfightTactics.Next.MainPlugin.Log = new BepInEx.Logging.ManualLogSource("tests");
    }

    /// <summary>
    /// The game started afresh with the plug-in loaded and an empty save folder of its own.
    /// </summary>
    internal static Host.Player Play()
    {
        Environment.SetEnvironmentVariable("TABS_TFT_DATA", NewTempFolder());
        return Host.Player.Start();
    }

    /// <summary>
    /// A new run in its first placement; with setAside its opening augment choice is put away.
    /// </summary>
    internal static Host.Player NewRun(bool setAside = false)
    {
        var player = Play();
        player.Click("自走棋模式");
        player.Click("新游戏");
        player.Frames(60);
        if (!setAside) return player;
        var run = player.Plugin.Controller.Run;
        run.ChoiceKind = null;
        run.PendingChoices.Clear();
        run.AugmentRounds.Add(run.Serial);
        player.Plugin.Controller.UpdateHud();
        player.Frames(30);
        return player;
    }

    /// <summary>The game's escape menu, then its "Main menu".</summary>
    internal static void LeaveByEscapeMenu(Host.Player player)
    {
        Xunit.Assert.True(player.Click("Menu"));
        Xunit.Assert.True(player.Click("Main menu"));
        player.Frames(30);
    }

    /// <summary>Back to the main menu through the game's escape menu, and on with 继续.</summary>
    internal static void Relaunch(Host.Player player)
    {
        LeaveByEscapeMenu(player);
        if (!player.Screen().Contains("Mode menu")) player.Click("自走棋模式");
        Xunit.Assert.True(player.Click("继续"));
        player.Frames(60);
    }

    internal static string NewTempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "tabs-tft-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
