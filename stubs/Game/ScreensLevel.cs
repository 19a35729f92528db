// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// A campaign level's scene: camera, ground, the "Game" object with the state manager, game mode,
// budget and unit limit, and the screens; plus the game states and the win check.
using System.Runtime.CompilerServices;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;

namespace Landfall.TABS
{
    internal static class LevelScene
    {
        /// <summary>Builds the scene for a level, places the campaign army and begins placement.</summary>
        internal static void Build(TABSCampaignLevelAsset level)
        {
            ScreenUi.EventSystem();
            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 17f;
            cameraObject.transform.position = new Vector3(0f, 50f, 0f);
            cameraObject.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            var ground = new GameObject("Ground");
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(80f, 1f, 50f);

            var game = new GameObject("Game");
            var state = game.AddComponent<GameState.GameStateManager>();
            state.Level = level;
            state.Mode = game.AddComponent<CampaignGameMode>();
            state.Budget = game.AddComponent<BattleBudget>();
            state.Budget.Level = level;
            state.MaxUnits = game.AddComponent<MaxUnitsController>();
            state.Brush = game.AddComponent<UnitPlacementBrush>();

            var placement = ScreenUi.Canvas("PlacementCanvas", 10);
            state.Placement = PlacementUI.Build(placement, state);
            state.Screens = BattleScreens.Build();
            var menus = ScreenUi.Canvas("MenuCanvas", 50).transform;
            EscapeMenu.Build(menus);
            SettingsMenu.Build(menus);

            state.EnterPlacementState();
        }
    }

    public class WinConditions
    {
        /// <summary>Identifies one placement across replays.</summary>
        public class RuntimeReference { public System.Guid Guid; }
    }

    /// <summary>The unit limit of the level and the "Units: n / max" label.</summary>
    public class MaxUnitsController : MonoBehaviour
    {
        internal TextMeshProUGUI Label;

        /// <summary>The level's MaxUnits, or null when it has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int? GetMaxUnits()
        {
            var level = GameState.GameStateManager.Instance.Level;
            return level != null && level.MaxUnits > 0 ? level.MaxUnits : (int?)null;
        }

        public void Refresh()
        {
            if (Label == null) return;
            int placed = GameState.GameStateManager.Instance.Brush.BlueUnitsPlaced;
            int? max = GetMaxUnits();
            Label.text = max.HasValue ? "Units: " + placed + " / " + max.Value : "Units: " + placed;
        }
    }
}

namespace Landfall.TABS.GameState
{
    public class GameStateManager : MonoBehaviour
    {
        public enum State { Placement, Battle }

        public static GameStateManager Instance { get; private set; }
        public State CurrentState;

        // The scene's parts, wired by the level builder.
        internal TABSCampaignLevelAsset Level;
        internal CampaignGameMode Mode;
        internal BattleBudget Budget;
        internal MaxUnitsController MaxUnits;
        internal UnitPlacementBrush Brush;
        internal PlacementUI Placement;
        internal BattleScreens Screens;
        bool m_placedOnce;

        void Awake() { Instance = this; }
        /// <summary>Leaving the level ends its battle.</summary>
        void OnDestroy() { if (Instance == this) { Instance = null; BattleSimulator.Running = false; } }

        /// <summary>
        /// Placement: every unit on the board goes, the budget is reset, and every recorded placement of
        /// both teams is placed again in order with its own reference (the first time, the level's
        /// campaign army). Then the placement screen is shown and refreshed and the campaign army is
        /// reported placed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterPlacementState()
        {
            BattleSimulator.Running = false;
            Budget.ResetBudget();
            Brush.Replace(!m_placedOnce ? Level : null);
            m_placedOnce = true;
            CurrentState = State.Placement;
            BattleSimulator.Running = false;
            Placement.gameObject.SetActive(true);
            Screens.HideAll();
            Placement.Refresh();
            Placement.Money.SetMoney();
            MaxUnits.Refresh();
            Mode.DonePlacingUnits(Team.Red);
        }

        /// <summary>The battle: units fight, the placement screen gives way to the battle screen.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterBattleState()
        {
            CurrentState = State.Battle;
            BattleSimulator.Running = true;
            Placement.gameObject.SetActive(false);
            Screens.ShowBattle();
        }
    }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>The game's time scale: locked time ignores SetState unless forced; pause always applies.</summary>
    public class TimeService
    {
        bool m_locked, m_paused;
        float m_timeScale = 1f;

        /// <summary>A level's time starts running, whatever the last level left the clock at.</summary>
        public TimeService() { Time.timeScale = 1f; }

        public void Lock() { m_locked = true; }
        public void Unlock() { m_locked = false; }
        public void Pause() { m_paused = true; Time.timeScale = 0f; }
        public void UnPause() { m_paused = false; Time.timeScale = m_timeScale; }

        /// <summary>Sets the time scale (duration is the blend time; the stand-in applies it at once).</summary>
        public void SetState(float timeScale, float duration, bool force)
        {
            if (m_locked && !force) return;
            m_timeScale = timeScale;
            if (!m_paused) Time.timeScale = timeScale;
        }
    }

    public class BaseGameMode : MonoBehaviour
    {
        bool m_redUnitsPlaced, m_blueUnitsPlaced;
        public bool MatchOver { get; set; }
        public TimeService TimeService { get; } = new TimeService();

        /// <summary>Called by the placer after each unit it spawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnUnitSpawned(Unit unit, Team team) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DonePlacingUnits(Team team)
        {
            if (team == Team.Red) m_redUnitsPlaced = true;
            else m_blueUnitsPlaced = true;
        }
    }

    public class CampaignGameMode : BaseGameMode
    {
        bool m_playerWonMatch;

        /// <summary>While the battle runs: once a team has no living unit, the other team wins.</summary>
        void Update()
        {
            var state = GameState.GameStateManager.Instance;
            if (MatchOver || state == null || state.CurrentState != GameState.GameStateManager.State.Battle) return;
            bool blue = false, red = false;
            foreach (var unit in FindObjectsOfType<Unit>())
            {
                if (unit.data != null && (unit.data.Dead || unit.data.health <= 0f)) continue;
                if (unit.Team == Team.Blue) blue = true; else red = true;
            }
            if (!blue) OnWinnerDecided(Team.Red);
            else if (!red) OnWinnerDecided(Team.Blue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnWinnerDecided(Team winningTeam)
        {
            MatchOver = true;
            m_playerWonMatch = winningTeam == Team.Blue;
            BattleSimulator.Running = false;
            TimeService.Lock();
            TimeService.Pause();
            GameState.GameStateManager.Instance.Screens.ShowResult(m_playerWonMatch);
        }

        /// <summary>The result's Continue: back to placement with time running again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterPlacementState()
        {
            MatchOver = false;
            m_playerWonMatch = false;
            TimeService.Unlock();
            TimeService.UnPause();
            TimeService.SetState(1f, 0f, true);
            GameState.GameStateManager.Instance.EnterPlacementState();
        }
    }
}

namespace Landfall.TABS.Budget
{
    /// <summary>Blue's budget is the level's m_budget; Red's is unlimited.</summary>
    public class BattleBudget : MonoBehaviour
    {
        internal TABSCampaignLevelAsset Level;
        int m_blueSpent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAfford(Team team, int amount) => Remaining(team) >= amount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpendAmount(Team team, int amount) { if (team == Team.Blue) m_blueSpent += amount; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnAmount(Team team, int amount) { if (team == Team.Blue) m_blueSpent -= amount; }

        public int Remaining(Team team) => team == Team.Blue ? (Level == null ? 0 : Level.m_budget) - m_blueSpent : int.MaxValue;

        internal void ResetBudget() { m_blueSpent = 0; }
    }
}
