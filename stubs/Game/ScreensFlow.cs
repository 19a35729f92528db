// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// The game's flow: boot, the scenes it registers, and the campaign level loader.
using System.Collections.Generic;
using Landfall.TABS.Workshop;
using UnityEngine.SceneManagement;

namespace Landfall.TABS
{
    /// <summary>Stand-in only: what the game does once at start-up.</summary>
    public static class GameHost
    {
        /// <summary>Registers the game's services and its scenes: "MainMenu" and one scene per map of the campaign levels.</summary>
        public static void Boot()
        {
            GameServices.Register();
            SceneManager.RegisterScene("MainMenu", MainMenuScene.Build);
            var maps = new HashSet<string>();
            foreach (var campaign in DM.ContentDatabase.Instance().LandfallContentDatabase.GetCampaigns())
                foreach (var level in campaign.LevelsInCampaign ?? new TABSCampaignLevelAsset[0])
                    if (level != null && level.MapAsset != null && !string.IsNullOrEmpty(level.MapAsset.MapName) && maps.Add(level.MapAsset.MapName))
                        SceneManager.RegisterScene(level.MapAsset.MapName, () => LevelScene.Build(LevelLoader.CurrentLevel));
        }
    }

    /// <summary>Stand-in only: the game's campaign level loader.</summary>
    public static class LevelLoader
    {
        public static TABSCampaignLevelAsset CurrentLevel { get; private set; }

        /// <summary>Loads the level's map scene (next frame); loading the same map again builds a fresh scene.</summary>
        public static void LoadCampaignLevel(TABSCampaignLevelAsset level)
        {
            CurrentLevel = level;
            SceneManager.LoadScene(level.MapAsset.MapName);
        }
    }
}
