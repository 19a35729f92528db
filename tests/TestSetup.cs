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

    internal static string NewTempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "tabs-tft-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
