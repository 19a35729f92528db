// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// The main menu scene, its buttons, and the escape and settings menus.
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>The main menu's button column (Canvas/TitleSafe/SafeSpace/Main/Group).</summary>
public class MainMenuButtons : MonoBehaviour
{
    public static MainMenuButtons Instance { get; private set; }
    public Transform ButtonGroup;
    public bool NavigationEnabled { get; private set; } = true;

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>The column layout: the group's active buttons stack from the top, 100 apart.</summary>
    void LateUpdate()
    {
        if (ButtonGroup == null) return;
        int row = 0;
        foreach (Transform child in ButtonGroup)
        {
            if (!child.gameObject.activeSelf || !(child is RectTransform rect)) continue;
            rect.anchoredPosition = new Vector2(0f, -40f - 100f * row++);
        }
    }

    /// <summary>Another screen takes the input: the menu's own buttons stop responding.</summary>
    public void DisableNavigation() { NavigationEnabled = false; SetInteractable(false); }
    public void EnableNavigation() { NavigationEnabled = true; SetInteractable(true); }

    void SetInteractable(bool value)
    {
        if (ButtonGroup == null) return;
        foreach (var button in ButtonGroup.GetComponentsInChildren<Button>(true)) button.interactable = value;
    }
}

namespace Landfall.TABS
{
    internal static class MainMenuScene
    {
        /// <summary>Builds "MainMenu": Canvas/TitleSafe/SafeSpace/Main/Group/{CampaignButton, SettingsButton, QuitButton}.</summary>
        internal static void Build()
        {
            ScreenUi.EventSystem();
            var canvas = ScreenUi.Canvas("Canvas", 0);
            var titleSafe = ScreenUi.Rect("TitleSafe", canvas.transform, Vector2.zero, Vector2.zero, null);
            var safeSpace = ScreenUi.Rect("SafeSpace", titleSafe, Vector2.zero, Vector2.zero, null);
            var main = ScreenUi.Rect("Main", safeSpace, Vector2.zero, Vector2.zero, null);
            var group = ScreenUi.Rect("Group", main, new Vector2(0f, 0.5f), new Vector2(160, 0), new Vector2(420, 460));
            var buttons = main.gameObject.AddComponent<MainMenuButtons>();
            buttons.ButtonGroup = group;
            var top = new Vector2(0.5f, 1f);
            ScreenUi.Button("CampaignButton", group, "Campaign", top, new Vector2(0, -40), new Vector2(400, 80), StartCampaign);
            ScreenUi.Button("SettingsButton", group, "Settings", top, new Vector2(0, -140), new Vector2(400, 80), () => SettingsMenu.Instance.Open());
            ScreenUi.Button("QuitButton", group, "Quit", top, new Vector2(0, -240), new Vector2(400, 80), Application.Quit);
            SettingsMenu.Build(ScreenUi.Canvas("MenuCanvas", 50).transform);
        }

        /// <summary>The first level of the original campaign.</summary>
        static void StartCampaign()
        {
            var campaign = DM.ContentDatabase.Instance().LandfallContentDatabase.GetCampaigns().FirstOrDefault();
            if (campaign != null && campaign.LevelsInCampaign != null && campaign.LevelsInCampaign.Length > 0)
                LevelLoader.LoadCampaignLevel(campaign.LevelsInCampaign[0]);
        }
    }

    /// <summary>A menu panel that opens and closes over the screen.</summary>
    public abstract class MenuPanel : MonoBehaviour
    {
        protected GameObject m_panel;
        public bool IsOpen => m_panel != null && m_panel.activeSelf;
        public void Open() { m_panel.SetActive(true); }
        public void Close() { m_panel.SetActive(false); }
    }

    /// <summary>The in-level escape menu: Resume, Settings, Main menu.</summary>
    public class EscapeMenu : MenuPanel
    {
        public static EscapeMenu Instance { get; private set; }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        internal static EscapeMenu Build(Transform canvas)
        {
            var panel = ScreenUi.Panel("EscapeMenu", canvas, Vector2.zero, Vector2.zero, null, new Color(0f, 0f, 0f, 0.7f));
            var menu = panel.gameObject.AddComponent<EscapeMenu>();
            menu.m_panel = panel.gameObject;
            var center = new Vector2(0.5f, 0.5f);
            ScreenUi.Label("Title", panel.transform, "Paused", center, new Vector2(0, 200), new Vector2(600, 80), 48);
            ScreenUi.Button("ResumeButton", panel.transform, "Resume", center, new Vector2(0, 80), new Vector2(400, 80), menu.Close);
            ScreenUi.Button("SettingsButton", panel.transform, "Settings", center, new Vector2(0, -20), new Vector2(400, 80), () => SettingsMenu.Instance.Open());
            ScreenUi.Button("MainMenuButton", panel.transform, "Main menu", center, new Vector2(0, -120), new Vector2(400, 80), () => SceneManager.LoadScene("MainMenu"));
            panel.gameObject.SetActive(false);
            return menu;
        }
    }

    /// <summary>The settings menu (from the main menu or the escape menu): a title and Back.</summary>
    public class SettingsMenu : MenuPanel
    {
        public static SettingsMenu Instance { get; private set; }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        internal static SettingsMenu Build(Transform canvas)
        {
            var panel = ScreenUi.Panel("SettingsMenu", canvas, Vector2.zero, Vector2.zero, null, new Color(0.05f, 0.06f, 0.07f, 0.95f));
            var menu = panel.gameObject.AddComponent<SettingsMenu>();
            menu.m_panel = panel.gameObject;
            var center = new Vector2(0.5f, 0.5f);
            ScreenUi.Label("Title", panel.transform, "Settings", center, new Vector2(0, 200), new Vector2(600, 80), 48);
            ScreenUi.Button("BackButton", panel.transform, "Back", center, new Vector2(0, -120), new Vector2(400, 80), menu.Close);
            panel.gameObject.SetActive(false);
            return menu;
        }
    }
}
