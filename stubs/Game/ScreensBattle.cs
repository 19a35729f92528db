// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// The battle screen ("Back to placement") and the result screen ("Victory" / "Defeat", "Continue").
using Landfall.TABS.GameState;
using TMPro;
using UnityEngine;

namespace Landfall.TABS
{
    public class BattleScreens : MonoBehaviour
    {
        GameObject m_battle, m_result;
        TextMeshProUGUI m_resultTitle;

        internal void ShowBattle() { m_battle.SetActive(true); m_result.SetActive(false); }
        internal void ShowResult(bool won)
        {
            m_resultTitle.text = won ? "Victory" : "Defeat";
            m_battle.SetActive(false);
            m_result.SetActive(true);
        }
        internal void HideAll() { m_battle.SetActive(false); m_result.SetActive(false); }

        internal static BattleScreens Build()
        {
            var battle = ScreenUi.Canvas("BattleCanvas", 20);
            var screens = battle.gameObject.AddComponent<BattleScreens>();
            screens.m_battle = ScreenUi.Rect("BattleScreen", battle.transform, Vector2.zero, Vector2.zero, null).gameObject;
            ScreenUi.Button("BackToPlacementButton", screens.m_battle.transform, "Back to placement", new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(360, 70),
                () => GameStateManager.Instance.EnterPlacementState());

            screens.m_result = ScreenUi.Rect("ResultScreen", battle.transform, Vector2.zero, Vector2.zero, null).gameObject;
            var panel = ScreenUi.Panel("Panel", screens.m_result.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700, 360), new Color(0f, 0f, 0f, 0.8f));
            screens.m_resultTitle = ScreenUi.Label("Title", panel.transform, "", new Vector2(0.5f, 1f), new Vector2(0, -40), new Vector2(600, 100), 72);
            ScreenUi.Button("ContinueButton", panel.transform, "Continue", new Vector2(0.5f, 0f), new Vector2(0, 40), new Vector2(320, 80),
                () => GameStateManager.Instance.Mode.OnEnterPlacementState());
            screens.HideAll();
            return screens;
        }
    }
}
