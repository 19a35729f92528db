// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// The placement screen: faction bar, unit row and cards, money, unit count, start button,
// objective and the Menu button.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.GameState;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landfall.TABS
{
    public class PlacementUI : MonoBehaviour
    {
        public static PlacementUI Instance { get; private set; }

        UILayoutGroup unitLayoutGroup;
        List<DatabaseID> m_unitIDs = new List<DatabaseID>();
        GameObject m_ComingSoon;
        int m_lastSelectedUnitIndex = -1;
        GameObject m_LegacyUnitSelect;

        public Button StartButton;
        public RectTransform ObjectivePanel;
        public PlacementFactionBar FactionBar;
        public Faction CurrentFaction;
        internal MoneyUI Money;

        internal UILayoutGroup UnitLayoutGroup => unitLayoutGroup;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>The level's factions (those with a unit the level allows) go to the bar, and one of them is selected.</summary>
        public void Refresh()
        {
            var level = GameStateManager.Instance.Level;
            var factions = DM.ContentDatabase.Instance().LandfallContentDatabase.GetFactions()
                .Where(f => f != null && f.Units != null && f.Units.Any(u => u != null && level.IsAllowed(u))).ToArray();
            FactionBar.Spawn(factions, true);
            var shown = FactionBar.Factions;
            SelectFaction(shown.Contains(CurrentFaction) ? CurrentFaction : shown.FirstOrDefault());
        }

        public void SelectFaction(Faction faction)
        {
            CurrentFaction = faction;
            RedrawFactionUnits(faction);
            SelectFirstUnitButton();
        }

        /// <summary>One card per unit of the faction that the level allows, in step with m_unitIDs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RedrawFactionUnits(Faction faction)
        {
            unitLayoutGroup.ClearElements();
            m_unitIDs.Clear();
            m_ComingSoon.SetActive(false);
            if (faction == null || faction.Units == null) return;
            var level = GameStateManager.Instance.Level;
            foreach (var unit in faction.Units)
            {
                if (unit == null || !level.IsAllowed(unit)) continue;
                m_unitIDs.Add(unit.Entity.GUID);
                unitLayoutGroup.AddElement(new UnitButton.UnitButtonData(unit, this, true, false));
            }
            if (m_unitIDs.Count == 0) m_ComingSoon.SetActive(true);
        }

        /// <summary>The card's unit becomes the selection: its index, its highlight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SelectUnit(UnitButton button)
        {
            m_lastSelectedUnitIndex = m_unitIDs.IndexOf(button.UnitID);
            foreach (var card in unitLayoutGroup.Elements) card.SetSelected(card == button);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SelectFirstUnitButton()
        {
            var first = unitLayoutGroup.Elements.FirstOrDefault(b => b.Unlocked);
            if (first != null) first.SelectUnit(false);
            else m_lastSelectedUnitIndex = -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DatabaseID? UnitSelectionWithController()
        {
            if (m_lastSelectedUnitIndex < 0 || m_lastSelectedUnitIndex >= m_unitIDs.Count) return null;
            return m_unitIDs[m_lastSelectedUnitIndex];
        }

        internal void Select(UnitButton button) { SelectUnit(button); }

        internal static PlacementUI Build(Canvas canvas, GameStateManager state)
        {
            var ui = canvas.gameObject.AddComponent<PlacementUI>();
            Transform root = canvas.transform;

            // The bottom strip: m_LegacyUnitSelect/ExpandedFactionMover/Units/{Background, UnitRow, ComingSoon}, and the faction bar.
            var select = ScreenUi.Rect("UnitSelect", root, Vector2.zero, Vector2.zero, null);
            select.anchorMin = Vector2.zero; select.anchorMax = new Vector2(1f, 0f); select.pivot = new Vector2(0.5f, 0f);
            select.sizeDelta = new Vector2(0f, 230f);
            ui.m_LegacyUnitSelect = select.gameObject;
            var mover = ScreenUi.Rect("ExpandedFactionMover", select, Vector2.zero, Vector2.zero, null);
            var units = ScreenUi.Rect("Units", mover, Vector2.zero, Vector2.zero, null);
            ScreenUi.Panel("Background", units, Vector2.zero, Vector2.zero, null, new Color(0.68f, 0.68f, 0.68f, 1f)).raycastTarget = false;
            var row = ScreenUi.Rect("UnitRow", units, Vector2.zero, Vector2.zero, null);
            row.anchorMax = new Vector2(1f, 0f); row.pivot = new Vector2(0.5f, 0f); row.sizeDelta = new Vector2(0f, 160f);
            ui.unitLayoutGroup = row.gameObject.AddComponent<UILayoutGroup>();
            ui.m_ComingSoon = ScreenUi.Label("ComingSoon", units, "Coming soon", new Vector2(0.5f, 0f), new Vector2(0, 80), new Vector2(600, 60), 32).gameObject;
            ui.m_ComingSoon.SetActive(false);

            var expanded = ExpandedFactionUI.Build(root);
            ui.FactionBar = PlacementFactionBar.Build(mover, expanded);

            // The top of the screen: objective, start button, money, unit count, menu.
            var objective = ScreenUi.Panel("ObjectivePanel", root, new Vector2(0f, 1f), new Vector2(20, -20), new Vector2(420, 70), new Color(0f, 0f, 0f, 0.6f));
            ScreenUi.Label("Text", objective.transform, "Objective: defeat the enemy army", Vector2.zero, Vector2.zero, null, 24);
            ui.ObjectivePanel = objective.rectTransform;
            ui.StartButton = ScreenUi.Button("StartButton", root, "Start battle", new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(320, 80), () => GameStateManager.Instance.EnterBattleState());
            var moneyPanel = ScreenUi.Panel("Money", root, new Vector2(1f, 1f), new Vector2(-200, -20), new Vector2(220, 50), new Color(0f, 0f, 0f, 0.6f));
            ui.Money = moneyPanel.gameObject.AddComponent<MoneyUI>();
            ui.Money.moneyText = ScreenUi.Label("Text", moneyPanel.transform, "0", Vector2.zero, Vector2.zero, null, 30);
            var countPanel = ScreenUi.Panel("UnitCount", root, new Vector2(1f, 1f), new Vector2(-200, -80), new Vector2(220, 44), new Color(0f, 0f, 0f, 0.6f));
            state.MaxUnits.Label = ScreenUi.Label("Text", countPanel.transform, "Units: 0", Vector2.zero, Vector2.zero, null, 24);
            ScreenUi.Button("MenuButton", root, "Menu", new Vector2(1f, 1f), new Vector2(-20, -20), new Vector2(160, 50), () => EscapeMenu.Instance.Open());
            return ui;
        }
    }

    /// <summary>One button per faction of the level, the expand button and the Edit control.</summary>
    public class PlacementFactionBar : MonoBehaviour
    {
        public Button expandFactionButton;
        public Faction[] Factions { get; private set; } = new Faction[0];
        GameObject m_edit;
        ExpandedFactionUI m_expanded;
        readonly List<GameObject> m_buttons = new List<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(Faction[] factions, bool allowEdit)
        {
            foreach (var old in m_buttons) { old.SetActive(false); Destroy(old); }
            m_buttons.Clear();
            Factions = factions ?? new Faction[0];
            for (int i = 0; i < Factions.Length; i++)
            {
                var faction = Factions[i];
                var button = ScreenUi.Button("FactionButton", transform, Localizer.GetSinglePhrase(faction.Entity.Name), new Vector2(0f, 1f),
                    new Vector2(10 + i * 110, -6), new Vector2(104, 50), () => PlacementUI.Instance.SelectFaction(faction));
                button.GetComponentsInChildren<TMP_Text>(true)[0].fontSize = 20;
                m_buttons.Add(button.gameObject);
            }
            m_edit.SetActive(allowEdit);
        }

        void OpenExpanded() { if (!ExpandedFactionUI.BlockExpandedFactionUIOpen()) m_expanded.Open(); }

        internal static PlacementFactionBar Build(Transform parent, ExpandedFactionUI expanded)
        {
            var rect = ScreenUi.Rect("FactionBar", parent, Vector2.zero, Vector2.zero, null);
            rect.anchorMin = new Vector2(0f, 1f); rect.pivot = new Vector2(0.5f, 1f); rect.sizeDelta = new Vector2(0f, 62f);
            var bar = rect.gameObject.AddComponent<PlacementFactionBar>();
            bar.m_expanded = expanded;
            bar.expandFactionButton = ScreenUi.Button("ExpandFactionButton", rect, "All factions", new Vector2(1f, 1f), new Vector2(-10, -6), new Vector2(200, 50), bar.OpenExpanded);
            bar.m_edit = ScreenUi.Button("EditButton", rect, "Edit", new Vector2(1f, 1f), new Vector2(-220, -6), new Vector2(120, 50), bar.OpenExpanded).gameObject;
            return bar;
        }
    }

    /// <summary>The full faction list panel (a plain panel with Close).</summary>
    public class ExpandedFactionUI : MonoBehaviour
    {
        GameObject m_panel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BlockExpandedFactionUIOpen() => false;

        internal void Open() { m_panel.SetActive(true); }

        internal static ExpandedFactionUI Build(Transform parent)
        {
            var panel = ScreenUi.Panel("ExpandedFactionUI", parent, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 600), new Color(0.1f, 0.12f, 0.13f, 0.95f));
            var ui = panel.gameObject.AddComponent<ExpandedFactionUI>();
            ui.m_panel = panel.gameObject;
            ScreenUi.Label("Title", panel.transform, "All factions", new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(600, 60), 36);
            ScreenUi.Button("CloseButton", panel.transform, "Close", new Vector2(0.5f, 0f), new Vector2(0, 20), new Vector2(240, 60), () => ui.m_panel.SetActive(false));
            panel.gameObject.SetActive(false);
            return ui;
        }
    }

    /// <summary>The unit row: cards laid out left to right along the bottom of the screen.</summary>
    public class UILayoutGroup : MonoBehaviour
    {
        const float CardWidth = 110f, CardHeight = 140f, Gap = 8f;
        readonly List<UnitButton> m_elements = new List<UnitButton>();
        internal IReadOnlyList<UnitButton> Elements => m_elements;

        public void AddElement(UnitButton.UnitButtonData data)
        {
            var card = ScreenUi.Panel("UnitButton", transform, new Vector2(0f, 0.5f), new Vector2(10 + m_elements.Count * (CardWidth + Gap), 0), new Vector2(CardWidth, CardHeight), new Color(0.3f, 0.33f, 0.35f, 1f));
            var button = card.gameObject.AddComponent<UnitButton>();
            var icon = ScreenUi.Panel("Icon", card.transform, new Vector2(0.5f, 1f), new Vector2(0, -8), new Vector2(80, 80), Color.white);
            icon.raycastTarget = false;
            var name = ScreenUi.Label("Name", card.transform, "", new Vector2(0.5f, 0f), new Vector2(0, 28), new Vector2(CardWidth - 6, 24), 16);
            var localize = name.gameObject.AddComponent<LocalizeText>();
            localize.Text = name;
            var cost = ScreenUi.Label("Cost", card.transform, "", new Vector2(0.5f, 0f), new Vector2(0, 4), new Vector2(CardWidth - 6, 22), 16);
            var customCost = ScreenUi.Label("CustomCost", card.transform, "", new Vector2(0.5f, 0f), new Vector2(0, 4), new Vector2(CardWidth - 6, 22), 16);
            customCost.enabled = false;
            var highlight = ScreenUi.Panel("Highlight", card.transform, Vector2.zero, Vector2.zero, null, Color.clear);
            highlight.raycastTarget = false;
            var lockLabel = ScreenUi.Label("Lock", card.transform, "Locked", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(CardWidth, 30), 18).gameObject;
            lockLabel.SetActive(false);
            button.Init(icon, cost, customCost, localize, highlight, lockLabel);
            m_elements.Add(button);
            button.SetupUnit(data);
        }

        public void ClearElements()
        {
            foreach (var button in m_elements) { button.gameObject.SetActive(false); Destroy(button.gameObject); }
            m_elements.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnitButton GetUnitButton(DatabaseID ID) => m_elements.FirstOrDefault(b => b.UnitID == ID);
    }

    /// <summary>A button whose highlight image shows its target colour: hover, selected or normal.</summary>
    public class SimpleButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        Image m_highlight;
        Color m_normalColor = new Color(1f, 1f, 1f, 0f);
        Color m_highlightedColor = new Color(1f, 1f, 1f, 0.3f);
        Color m_selectedColor = new Color(1f, 0.85f, 0.3f, 0.45f);
        Color m_targetColor = new Color(1f, 1f, 1f, 0f);

        /// <summary>A selected button keeps its selected colour under the pointer.</summary>
        protected virtual bool Selected => false;
        Color RestColor => Selected ? m_selectedColor : m_normalColor;

        public void OnPointerEnter(PointerEventData eventData) { if (!Selected) m_targetColor = m_highlightedColor; }
        public void OnPointerExit(PointerEventData eventData) { OnExit(); }

        /// <summary>Clears the hover highlight.</summary>
        public void OnExit() { m_targetColor = RestColor; }

        protected void SetHighlight(Image highlight) { m_highlight = highlight; m_targetColor = RestColor; }

        void Update() { if (m_highlight != null) m_highlight.color = m_targetColor; }
    }

    /// <summary>A unit card of the placement row.</summary>
    public class UnitButton : SimpleButton, IPointerClickHandler
    {
        public class UnitButtonData
        {
            public UnitBlueprint unit;
            public PlacementUI ui;
            public bool unlocked;
            public bool custom;
            public UnitButtonData(UnitBlueprint unit, PlacementUI ui, bool unlocked, bool custom) { this.unit = unit; this.ui = ui; this.unlocked = unlocked; this.custom = custom; }
        }

        static DatabaseID _lastSelectedUnit;

        public DatabaseID UnitID;
        public UnitBlueprint Blueprint { get; private set; }
        public bool overrideSelection;
        public bool Unlocked { get; private set; }

        Image m_icon;
        TMP_Text m_cost;
        TMP_Text m_customUnitCost;
        LocalizeText m_unitName;
        GameObject m_lock;
        PlacementUI m_ui;
        bool m_custom;

        protected override bool Selected => overrideSelection;

        internal void Init(Image icon, TMP_Text cost, TMP_Text customCost, LocalizeText unitName, Image highlight, GameObject lockMark)
        {
            m_icon = icon; m_cost = cost; m_customUnitCost = customCost; m_unitName = unitName; m_lock = lockMark;
            SetHighlight(highlight);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupUnit(UnitButtonData unitButtonData)
        {
            m_ui = unitButtonData.ui;
            m_custom = unitButtonData.custom;
            Blueprint = unitButtonData.unit;
            UnitID = Blueprint.Entity.GUID;
            gameObject.name = "UnitButton " + Blueprint.Entity.Name;
            var icon = m_icon;
            Blueprint.Entity.GetSpriteIconAsync(sprite => { if (icon != null) icon.sprite = sprite; });
            m_unitName.Text.text = Localizer.GetSinglePhrase(Blueprint.Entity.Name);
            string cost = System.Math.Round(Blueprint.GetUnitCost()).ToString();
            m_cost.text = cost;
            m_customUnitCost.text = m_custom ? cost : "";
            ShowCost();
            SetUnlocked(unitButtonData.unlocked, true);
            // The game keeps its last selected unit selected when the row is drawn again.
            if (UnitID == _lastSelectedUnit) SelectUnit(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowCost()
        {
            m_icon.enabled = true;
            m_cost.enabled = !m_custom;
            m_customUnitCost.enabled = m_custom;
        }

        public void SetUnlocked(bool unlocked, bool showLock)
        {
            Unlocked = unlocked;
            m_icon.color = unlocked ? Color.white : new Color(0.4f, 0.4f, 0.4f, 1f);
            m_lock.SetActive(!unlocked && showLock);
        }

        public void SelectUnit(bool playSound)
        {
            _lastSelectedUnit = UnitID;
            m_ui.Select(this);
        }

        internal void SetSelected(bool selected)
        {
            overrideSelection = selected;
            OnExit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Unlocked) SelectUnit(true);
        }
    }

    public class LocalizeText : MonoBehaviour
    {
        public TMP_Text Text;
    }

    /// <summary>Blue's budget left.</summary>
    public class MoneyUI : MonoBehaviour
    {
        public TextMeshProUGUI moneyText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMoney()
        {
            moneyText.text = GameStateManager.Instance.Budget.Remaining(Team.Blue).ToString();
        }
    }
}
