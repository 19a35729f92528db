using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using TabsTeamfightTactics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Joins the controller to the game: the menu entry, the encounter level, the placement screen,
    /// the units on the board with their cards and gear, and the native UI's state. The rules stay
    /// where they are; this class only feeds them from the game and hands their results back.
    /// </summary>
    public sealed class GameBridge
    {
        /// <summary>
        /// One unit on the board with the placement it came from, so a replay or the next round
        /// can put it back.
        /// </summary>
        sealed class Deployment
        {
            public UnitState State;
            public string Reference;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// A card placed on the board in the last round, put back when the next placement opens.
        /// </summary>
        sealed class FormationSlot
        {
            public string Token;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        readonly GameController controller;
        readonly List<Deployment> deployed = new List<Deployment>();
        readonly List<FormationSlot> formation = new List<FormationSlot>();
        /// <summary>
        /// Gear token to the card token that wears it. The run has no field for this, so worn gear
        /// lasts for the session and returns to the bench when its card leaves.
        /// </summary>
        readonly Dictionary<string, string> equipment = new Dictionary<string, string>();
        /// <summary>
        /// Placement reference to the card that stood there when the fight was rewound.
        /// </summary>
        readonly Dictionary<string, string> replay = new Dictionary<string, string>();
        readonly Dictionary<Vector3, int> enemyStars = new Dictionary<Vector3, int>();
        TABSCampaignLevelAsset level;
        BaseGameMode mode;
        bool loading, ready, placementPending, currentCampaign, layoutReady, wasBattle;
        string selectedUnit, pendingCard, ownedSignature;
        int selectedStars;
        float battleTime;
        GameObject menuButton;
        Vector3 lastRowCorner;
        float lastRowScale;

        static bool spawningExtra;
        static int extraStars;
        static int uiFrame = -1;
        static bool uiHidden, uiMenuOpen;
        static Vector2? startButtonRight;
        static float? unitRowTop, objectiveBottom;

        public GameBridge(GameController controller) { this.controller = controller; }

        RunData Run => controller.Run;
        public static string PlacementReference { get; set; }
        public static bool SpawningExtra => spawningExtra;
        public bool Loading => loading;
        public bool Ready => ready;
        public bool CurrentCampaign => currentCampaign;
        public BaseGameMode Mode => mode;
        public float BattleTime => battleTime;
        public string LastEquipFailure { get; private set; }
        public bool PlacementLayoutReady => layoutReady;
        /// <summary>
        /// Kept in the run's variant, so a retry or a reload of the six-tank round still counts.
        /// </summary>
        public bool IsSixTankEncounter => Run != null && Run.EncounterVariant == "sixtank";
        public bool OwnsLevel(TABSCampaignLevelAsset candidate) => candidate != null && candidate == level;

        IEnumerable<UnitState> Side(bool player) => deployed.Select(d => d.State)
            .Where(s => s != null && s.Unit != null && s.Player == player && !s.Summoned && s.Definition != null);

        // ---------------------------------------------------------------- menu and scenes

        public void InjectMenu()
        {
            // The entry is made once per main menu; the scene change destroys it with the menu.
            if (menuButton != null || MainMenuButtons.Instance == null) return;
            var template = MainMenuButtons.Instance.ButtonGroup.GetComponentInChildren<Button>();
            if (template == null) return;
            menuButton = Object.Instantiate(template.gameObject, MainMenuButtons.Instance.ButtonGroup);
            menuButton.name = "TacticsModeButton";
            foreach (var label in menuButton.GetComponentsInChildren<TMPro.TMP_Text>(true)) label.text = UiText.Text("自走棋模式");
            // A fresh event, so the copy does not share the native button's listeners.
            var button = menuButton.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(controller.OpenMode);
            // Back from an encounter the mode menu is still open over this fresh menu, whose
            // navigation starts on.
            if (controller.MenuOpen) MainMenuButtons.Instance.DisableNavigation();
        }

        /// <summary>
        /// Tries the database and the menu entry once a frame for about ten seconds, and stops as
        /// soon as the main menu is gone.
        /// </summary>
        public IEnumerator RetryMenu()
        {
            for (var frame = 0; frame < 600 && !(GameDatabase.Ready && menuButton != null); frame++)
            {
                yield return null;
                if (!SceneManager.GetSceneByName("MainMenu").isLoaded) yield break;
                try { GameDatabase.Load(); InjectMenu(); }
                catch (System.Exception e) { MainPlugin.Log.LogDebug("Menu retry: " + e.Message); }
            }
            controller.UpdateHud();
        }

        public void Leave()
        {
            loading = ready = placementPending = currentCampaign = layoutReady = wasBattle = false;
            level = null; mode = null; battleTime = 0; ownedSignature = null; selectedUnit = null;
            deployed.Clear(); replay.Clear(); enemyStars.Clear();
            BattleEffects.ResetBattle();
            NativeStarRoster.ClearAll();
        }

        public void ReturnToMenu() { SceneManager.LoadScene("MainMenu"); }

        // ---------------------------------------------------------------- encounter

        public void LoadEncounter()
        {
            var run = Run;
            loading = true;
            GameDatabase.Load();
            var rosterValue = run.Roster.Sum(card =>
            {
                var unit = GameDatabase.Find(card.UnitId);
                return unit == null ? 0L : BudgetProvenanceRules.ShopValue(card, Rules.SalePrice(unit.Cost, card.Stars));
            });
            var target = Rules.NormalCampaignBudgetTarget(run.Stage, run.Round, rosterValue);
            NativeUnit[] units; int[] stars; TABSCampaignLevelAsset template; string variant;
            if (FinaleRules.IsSpecial(run.Stage, run.Round, run.FinaleStage))
            {
                var army = FinaleRules.Army(run.Stage, run.Round, run.FinaleStage);
                units = army.Select(a => GameDatabase.Match(a.Blueprint)).ToArray();
                stars = army.Select(a => a.Stars).ToArray();
                template = GameDatabase.War(); variant = "finale";
            }
            else if (run.EncounterUnitIds.Count > 0 && run.EncounterUnitIds.Count == run.EncounterStars.Count &&
                     run.EncounterUnitIds.All(id => GameDatabase.Find(id) != null))
            {
                // A retry or a reload of the same round meets the same army again.
                units = run.EncounterUnitIds.Select(GameDatabase.Find).ToArray();
                stars = run.EncounterStars.ToArray();
                template = GameDatabase.Levels.FirstOrDefault(l => GameDatabase.Id(l.Entity.GUID) == run.EncounterId) ?? GameDatabase.War();
                variant = run.EncounterVariant;
            }
            else if (run.FinaleStage == 0 && FinaleRules.SelectStage(run.Stage, run.Round, target,
                         FinaleRules.ThresholdShopValue(name => GameDatabase.Match(name)?.Cost ?? 1), 0) > 0)
            {
                // Once the round's budget reaches six 5-star tanks, that army guards the finale.
                var army = FinaleRules.SixTankArmy();
                units = army.Select(a => GameDatabase.Match(a.Blueprint)).ToArray();
                stars = army.Select(a => a.Stars).ToArray();
                template = GameDatabase.War(); variant = "sixtank";
            }
            else
            {
                var selection = CampaignEncounterBuilder.Select(run, target);
                if (selection == null) throw new System.InvalidOperationException("没有适合本回合的原版遭遇。");
                units = selection.Units; stars = selection.Stars; template = selection.Template; variant = selection.Variant;
                // Select checks availability by these ids, so the same ones are recorded.
                FactionEncounterRules.Record(GameDatabase.Id(template.Entity.GUID), run.Stage, selection.Generated, run.EncounterLastStages, run.EncounterLastCustom);
                if (selection.Generated)
                    FactionEncounterRules.Record(CampaignEncounterBuilder.CompositionKey(units.Select(u => u.Id).ToArray(), stars), run.Stage, true, run.EncounterLastStages, run.EncounterLastCustom);
            }
            if (units.Any(u => u == null) || template == null) throw new System.InvalidOperationException("缺少遭遇所需的原版兵种或关卡。");
            run.EncounterId = GameDatabase.Id(template.Entity.GUID);
            run.EncounterVariant = variant;
            run.EncounterUnitIds = units.Select(u => u.Id).ToList();
            run.EncounterStars = stars.ToList();
            var plan = EncounterFormation.Build(units, stars, run);
            var built = Object.Instantiate(plan.Anchor);
            built.BlueUnits = plan.Units;
            built.SceneSettings = EncounterFormation.BattleSettings(plan.Anchor);
            enemyStars.Clear();
            for (var i = 0; i < plan.Units.Length; i++) enemyStars[plan.Units[i].m_position] = stars[i];
            level = built; currentCampaign = true;
            ready = false; placementPending = true; layoutReady = false;
            deployed.Clear(); replay.Clear();
            LevelLoader.LoadCampaignLevel(built);
        }

        /// <summary>
        /// The level is built before anything is replaced, so a failed load leaves the running
        /// level as it was and only the flags need clearing.
        /// </summary>
        public void CancelLoad() { loading = false; placementPending = false; }

        public IEnumerator WaitForPlacement()
        {
            var scene = SceneManager.GetActiveScene();
            while (PlacementUI.Instance == null || GameStateManager.Instance == null ||
                   GameStateManager.Instance.CurrentState != GameStateManager.State.Placement)
            {
                if (!currentCampaign || !scene.isLoaded) yield break;
                yield return null;
            }
            mode = Object.FindObjectOfType<BaseGameMode>();
            // The cards on the board last round go back where they stood; cards sold or merged
            // since are left out.
            var brush = Object.FindObjectOfType<UnitPlacementBrush>();
            foreach (var slot in formation.ToList())
            {
                var card = Run.Roster.FirstOrDefault(c => c.Token == slot.Token && c.Count > 0);
                var unit = card == null ? null : GameDatabase.Find(card.UnitId);
                if (unit == null || brush == null || deployed.Any(d => d.State.InstanceKey == slot.Token)) continue;
                pendingCard = slot.Token;
                try { brush.PlaceUnit(unit.Blueprint, Team.Blue, slot.Position, slot.Rotation); }
                finally { pendingCard = null; }
            }
            formation.Clear();
            HookEscapeMenu();
            RefreshAllowed();
            RefreshGold();
            RefreshPopulation();
            loading = false; placementPending = false; ready = true;
            controller.PlacementReady();
            controller.UpdateHud();
        }

        /// <summary>
        /// The escape menu's "Main menu" leaves the encounter through the controller, so the board
        /// is recovered and saved and the mode menu opens again on the main menu.
        /// </summary>
        void HookEscapeMenu()
        {
            var button = EscapeMenu.Instance == null ? null : EscapeMenu.Instance.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "MainMenuButton");
            if (button == null) return;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(controller.CloseMode);
        }

        /// <summary>
        /// The game reports a second "done placing" for a side only after it has put a rewound
        /// fight back on the board, so the replay is over.
        /// </summary>
        public void PlacementCompleted()
        {
            replay.Clear();
            RefreshRoster();
            controller.UpdateHud();
        }

        public void RefreshFinaleEstimate()
        {
            FinaleRules.ConfigureEstimate(FinaleRules.ThresholdShopValue(name => GameDatabase.Match(name)?.Cost ?? 1));
        }

        // ---------------------------------------------------------------- placement and roster

        /// <summary>
        /// Cards are never taken out of the roster when placed; those on the board are subtracted.
        /// </summary>
        public int Remaining(string unitId, int stars)
        {
            if (Run == null) return 0;
            var placed = new HashSet<string>(Side(true).Select(s => s.InstanceKey).Where(k => k != null));
            return Run.Roster.Count(c => c.Count > 0 && c.UnitId == unitId && c.Stars == stars && !placed.Contains(c.Token));
        }

        public bool IsSelectedTier(string unitId, int stars) => selectedUnit == unitId && selectedStars == stars;
        public void SelectTier(string unitId, int stars) { selectedUnit = unitId; selectedStars = stars; }

        int ReplayStars()
        {
            string token;
            if (PlacementReference == null || !replay.TryGetValue(PlacementReference, out token)) return 0;
            return Run.Roster.FirstOrDefault(c => c.Token == token)?.Stars ?? 0;
        }

        int PlayerTier(string unitId)
        {
            if (pendingCard != null) return Run.Roster.FirstOrDefault(c => c.Token == pendingCard)?.Stars ?? 0;
            return StarTierSelection.Resolve(selectedUnit == unitId ? selectedStars : 0, ReplayStars(), s => Remaining(unitId, s));
        }

        /// <summary>
        /// The level's own army always stands; the player places only owned cards with a copy left,
        /// and only while the board is open for editing, a rewound fight is put back, or the last
        /// formation is restored.
        /// </summary>
        public bool CanPlace(UnitBlueprint blueprint, Team team, bool campaignUnit)
        {
            if (campaignUnit) return true;
            if (team != Team.Blue || blueprint == null || blueprint.Entity == null || Run == null) return false;
            var rewinding = PlacementReference != null && replay.ContainsKey(PlacementReference);
            if (pendingCard == null && !rewinding && (!ready || controller.InBattle)) return false;
            return PlayerTier(GameDatabase.Id(blueprint.Entity.GUID)) > 0;
        }

        public int SpawnStar(UnitBlueprint blueprint, Team team, Vector3 position)
        {
            if (spawningExtra) return extraStars;
            if (team == Team.Blue) return System.Math.Max(1, PlayerTier(GameDatabase.Id(blueprint.Entity.GUID)));
            int stars;
            return enemyStars.TryGetValue(position, out stars) ? stars : 1;
        }

        public void Spawned(Unit unit, Team team)
        {
            var marker = unit == null ? null : unit.GetComponent<SpawnMarker>();
            // Summons build their own state where they are made.
            if (unit == null || spawningExtra || (marker != null && marker.Summon)) return;
            var state = unit.GetComponent<UnitState>() ?? unit.gameObject.AddComponent<UnitState>();
            state.Unit = unit;
            state.Definition = GameDatabase.EnsureKnown(unit.unitBlueprint);
            state.Stars = marker == null ? 1 : marker.Stars;
            state.Player = team == Team.Blue;
            UndoSizeHealth(unit);
            if (state.Player)
            {
                string token;
                if (pendingCard != null) token = pendingCard;
                else if (PlacementReference == null || !replay.TryGetValue(PlacementReference, out token) || Side(true).Any(s => s.InstanceKey == token)) token = null;
                if (token == null)
                {
                    var placed = new HashSet<string>(Side(true).Select(s => s.InstanceKey).Where(k => k != null));
                    token = Run.Roster.FirstOrDefault(c => c.Count > 0 && c.UnitId == state.Definition?.Id && c.Stars == state.Stars && !placed.Contains(c.Token))?.Token;
                }
                state.InstanceKey = token;
                state.Equipped.Clear();
                state.Equipped.AddRange(Run.Gear.Where(g => token != null && equipment.TryGetValue(g.Token, out var wearer) && wearer == token));
            }
            deployed.Add(new Deployment { State = state, Reference = PlacementReference, Position = unit.transform.position, Rotation = unit.transform.rotation });
            BattleEffects.Apply(state, Run, TraitCounts(state.Player));
            RefreshRoster();
        }

        /// <summary>
        /// The game grows health with the square of the spawn size; the star rules set health
        /// themselves, so that growth is taken out first.
        /// </summary>
        static void UndoSizeHealth(Unit unit)
        {
            var marker = unit.GetComponent<SpawnMarker>();
            if (marker == null || marker.NativeHealthRatio <= 0 || unit.data == null) return;
            unit.data.maxHealth /= marker.NativeHealthRatio;
            unit.data.health /= marker.NativeHealthRatio;
        }

        public static Unit SpawnExtra(UnitBlueprint blueprint, Team team, Vector3 position, int stars)
        {
            spawningExtra = true; extraStars = stars;
            try
            {
                var unit = blueprint.Spawn(position, Quaternion.identity, team);
                if (unit != null) UndoSizeHealth(unit);
                return unit;
            }
            finally { spawningExtra = false; extraStars = 0; }
        }

        public void Removed(Unit unit)
        {
            deployed.RemoveAll(d => d.State == null || d.State.Unit == null || d.State.Unit == unit);
            RefreshRoster();
            RefreshPopulation();
        }

        public void RegisterTransformation(UnitState original, Unit replacement)
        {
            var state = BattleEffects.RegisterTransformation(original, replacement);
            var entry = deployed.FirstOrDefault(d => d.State == original);
            if (state != null && entry != null) entry.State = state;
        }

        public int PlayerCount
        {
            get
            {
                var units = Side(true).ToList();
                int colossus;
                TraitCounts(true).TryGetValue("colossus", out colossus);
                return ClassRules.PopulationUsage(units.Count, units.Count(s => s.HasTrait("colossus")), colossus);
            }
        }

        public int UnitLimit
        {
            get
            {
                var counts = TraitCounts(true);
                int secret, colossus;
                counts.TryGetValue("secret", out secret);
                counts.TryGetValue("colossus", out colossus);
                return Rules.UnitLimit(Run == null ? 1 : Run.Level) + (controller.Has("cursed_crown") ? 4 : 0) +
                       TraitRules.SecretCapacityBonus(secret) + ClassRules.ColossusCapacityBonus(colossus);
            }
        }

        /// <summary>
        /// Keeps the placement row in step with the roster: a changed set of owned cards redraws
        /// the factions and units, and every card then shows its copies left.
        /// </summary>
        public void RefreshRoster()
        {
            var ui = PlacementUI.Instance;
            // Nothing to do while the placement screen is hidden behind a fight or its result.
            if (ui == null || Run == null || !ui.gameObject.activeInHierarchy) return;
            var signature = string.Join(";", Run.Roster.Where(c => c.Count > 0).Select(c => c.UnitId + "@" + c.Stars).Distinct().OrderBy(k => k));
            if (signature != ownedSignature) { ownedSignature = signature; ui.Refresh(); }
            foreach (var button in ui.GetComponentsInChildren<UnitButton>(false))
            {
                NativeStarRoster.Update(button);
                NativeCardHover.Bind(button);
            }
        }

        public void RefreshAllowed()
        {
            ownedSignature = null;
            RefreshRoster();
        }

        public void RefreshPopulation()
        {
            var maxUnits = Object.FindObjectOfType<MaxUnitsController>();
            if (maxUnits != null) maxUnits.Refresh();
        }

        public void RefreshGold()
        {
            var money = Object.FindObjectOfType<MoneyUI>();
            if (money != null) money.SetMoney();
        }

        // ---------------------------------------------------------------- cards and gear

        public ISet<string> ProtectedCards => new HashSet<string>(equipment.Values);

        public bool IsEquipped(string gearToken) => gearToken != null && equipment.ContainsKey(gearToken);

        Deployment Placed(string token) => deployed.FirstOrDefault(d => d.State != null && d.State.Unit != null && d.State.Player && d.State.InstanceKey == token);

        /// <summary>
        /// Cards leaving the board or the roster are taken off the board, and their gear goes back
        /// to the bench.
        /// </summary>
        public void ReclaimCards(IEnumerable<string> tokens)
        {
            var brush = Object.FindObjectOfType<UnitPlacementBrush>();
            foreach (var token in tokens.ToList())
            {
                foreach (var gear in equipment.Where(p => p.Value == token).Select(p => p.Key).ToList()) equipment.Remove(gear);
                var placed = Placed(token);
                if (placed == null) continue;
                placed.State.Equipped.Clear();
                if (brush != null) brush.Remove(placed.State.Unit);
                deployed.Remove(placed);
            }
            RefreshRoster();
        }

        public bool Equip(GearInstance gear, Vector2 screenPosition)
        {
            LastEquipFailure = null;
            var camera = Camera.main;
            if (gear == null || camera == null) return false;
            var def = GearCatalog.Find(gear.DefId);
            var state = Physics.RaycastAll(camera.ScreenPointToRay(screenPosition))
                .Select(hit => hit.collider == null ? null : hit.collider.GetComponentInParent<Unit>())
                .Select(unit => deployed.FirstOrDefault(d => d.State != null && unit != null && d.State.Unit == unit)?.State)
                .FirstOrDefault(s => s != null);
            if (state == null) return false;
            if (!state.Player || state.Summoned || state.InstanceKey == null) { LastEquipFailure = "只能给己方场上单位装备。"; return false; }
            // Three items at most, as many as the unit shows over its head.
            if (state.Equipped.Count >= 3) { LastEquipFailure = "该单位最多携带 3 件装备。"; return false; }
            if (def != null && !EmblemRules.CanEquip(def.EmblemTrait, state.EffectiveTraits)) { LastEquipFailure = "该单位已拥有这个羁绊。"; return false; }
            equipment[gear.Token] = state.InstanceKey;
            state.Equipped.Add(gear);
            BattleEffects.Apply(state, Run, TraitCounts(true));
            RefreshPopulation();
            return true;
        }

        public void Unequip(string instanceKey)
        {
            var token = instanceKey != null && instanceKey.StartsWith("instance:") ? instanceKey.Substring(9) : instanceKey;
            foreach (var gear in equipment.Where(p => p.Value == token).Select(p => p.Key).ToList()) equipment.Remove(gear);
            var placed = Placed(token);
            if (placed == null) return;
            placed.State.Equipped.Clear();
            BattleEffects.Apply(placed.State, Run, TraitCounts(true));
        }

        public IEnumerable<SlotView> EquippedViews()
        {
            foreach (var card in Run.Roster.Where(c => equipment.ContainsValue(c.Token)))
            {
                var unit = GameDatabase.Find(card.UnitId);
                var gear = Run.Gear.Where(g => equipment.TryGetValue(g.Token, out var wearer) && wearer == card.Token)
                    .Select(g => GearCatalog.Find(g.DefId)?.Name).Where(n => n != null);
                yield return new SlotView { Id = "instance:" + card.Token, Name = unit?.Name ?? "单位", Icon = unit?.Icon, Subtitle = string.Join("、", gear) };
            }
        }

        public void RefreshEquipment()
        {
            foreach (var state in deployed.Select(d => d.State).Where(s => s != null && s.Unit != null && s.Equipped.Count > 0).ToList())
                BattleEffects.Apply(state, Run, TraitCounts(state.Player));
        }

        public IEnumerable<string> InstanceTraits(string cardToken)
        {
            var card = Run?.Roster.FirstOrDefault(c => c.Token == cardToken);
            var unit = card == null ? null : GameDatabase.Find(card.UnitId);
            if (unit == null) return new string[0];
            return EmblemRules.EffectiveTraits(unit.TraitKeys, Run.Gear.Where(g => equipment.TryGetValue(g.Token, out var wearer) && wearer == cardToken).Select(g => g.DefId));
        }

        // ---------------------------------------------------------------- battle and traits

        public void BeginEffects()
        {
            BattleEffects.ResetBattle();
            battleTime = 0;
            var states = deployed.Select(d => d.State).Where(s => s != null && s.Unit != null).ToList();
            foreach (var state in states) BattleEffects.Apply(state, Run, TraitCounts(state.Player), true);
            BattleEffects.PrepareBattle(states, Run);
        }

        /// <summary>
        /// Notices the game's fight starting, feeds the effects with game time (so pauses stop
        /// them), and follows the placement screen's layout for the HUD.
        /// </summary>
        public void Tick(float dt)
        {
            var game = GameStateManager.Instance;
            var battle = game != null && game.CurrentState == GameStateManager.State.Battle;
            if (battle && !wasBattle && currentCampaign && ready && !controller.InBattle && Run != null && !Run.Settled) controller.BattleStarted();
            wasBattle = battle;
            if (controller.InBattle)
            {
                battleTime += Time.deltaTime;
                BattleEffects.Tick(deployed.Select(d => d.State).Where(s => s != null && s.Unit != null).ToList(), Run, battleTime, Time.deltaTime);
            }
            ProbeLayout();
        }

        /// <summary>
        /// The unit row is compared with the last frame, so the HUD waits until the placement
        /// screen stands still.
        /// </summary>
        void ProbeLayout()
        {
            var ui = PlacementUI.Instance;
            var row = UnitRow(ui);
            if (row == null) { layoutReady = false; return; }
            var corners = new Vector3[4];
            row.GetWorldCorners(corners);
            var scale = row.lossyScale.x;
            double pixelError = (corners[0] - lastRowCorner).magnitude, scaleError = lastRowScale <= 0 ? double.NaN : System.Math.Abs(scale / lastRowScale - 1);
            lastRowCorner = corners[0]; lastRowScale = scale;
            var canvas = ui.GetComponentInParent<Canvas>();
            layoutReady = NativeUiReadinessRules.CanShow(ready, placementPending,
                GameStateManager.Instance != null && GameStateManager.Instance.CurrentState == GameStateManager.State.Placement,
                ui.gameObject.activeInHierarchy, canvas != null && canvas.enabled, false, pixelError, scaleError);
        }

        public Dictionary<string, int> TraitCounts(bool player)
        {
            var counts = new Dictionary<string, int>();
            var seen = new HashSet<string>();
            var units = Side(player).ToList();
            foreach (var state in units) EmblemRules.CountMember(counts, seen, state.Definition.Id, state.EffectiveTraits);
            // Hearts add one to their trait each, on the player's side only.
            if (player && Run != null)
                foreach (var heart in Run.Hearts.Where(h => h.Value > 0))
                {
                    int count; counts.TryGetValue(heart.Key, out count); counts[heart.Key] = count + heart.Value;
                }
            var factions = units.SelectMany(s => s.EffectiveTraits).Where(k => !ClassRules.IsClass(k) && k != MonarchRules.Key);
            return MonarchRules.BoostPresentFactions(counts, factions, MonarchEnabled(player));
        }

        public bool MonarchEnabled(bool player)
        {
            var units = Side(player).ToList();
            return MonarchRules.Enabled(units.Count, units.Count(s => s.HasTrait(MonarchRules.Key)));
        }

        public bool IsDeployed(string unitId, string trait) => Side(true).Any(s => s.Definition.Id == unitId && s.HasTrait(trait));

        public IEnumerable<NativeUnit> EmblemMembers(string trait) =>
            Side(true).Where(s => !s.Definition.HasFaction(trait) && s.HasTrait(trait)).Select(s => s.Definition);

        /// <summary>
        /// The renaissance effects, with only the kinds now on the player's board lit.
        /// </summary>
        public string RenaissanceDetails()
        {
            var art = 0;
            foreach (var state in Side(true).Where(s => s.HasTrait("renaissance") && s.Definition.Blueprint != null))
                art |= UnitFactionRules.RenaissanceEffectMask(state.Definition.Faction, state.Definition.Blueprint.Entity.Name);
            string[] kinds = { "画家：伤害 +5%", "击剑手：近战伤害 +7%", "热气球弓箭手：攻速 +30%", "火枪手：远程武器射程 +10%",
                "长戟兵：伤害 +6%", "马上长矛骑士：移速 +30%", "达芬奇坦克：生命 +8%", "热气球投弹手：生命 +50",
                "偷猎者：远程伤害 +5%", "老师：吸血 +2%", "长枪兵：伤害 +15%" };
            return "按上场的文艺复兴兵种独立触发，无需凑齐人数；同种不叠加。所有友军受益，文艺复兴单位效果翻倍。\n" +
                   string.Join("\n", kinds.Select((text, bit) => "<color=" + ((art & (1 << bit)) != 0 ? "#FFFFFF" : "#858B96") + ">" + text + "</color>"));
        }

        /// <summary>
        /// Ends the fight's bookkeeping and remembers where the player's cards stood, so the next
        /// placement puts them back. After a fight the salvage bin splits ordinary completed gear.
        /// </summary>
        public void RecoverAll(bool afterBattle)
        {
            formation.Clear();
            foreach (var entry in deployed.Where(d => d.State != null && d.State.Player && !d.State.Summoned && d.State.InstanceKey != null))
                formation.Add(new FormationSlot { Token = entry.State.InstanceKey, Position = entry.Position, Rotation = entry.Rotation });
            BattleEffects.ResetBattle();
            battleTime = 0;
            deployed.Clear(); replay.Clear();
            if (!afterBattle || Run == null || !controller.Has("salvage_bin")) return;
            foreach (var gear in Run.Gear.ToList())
            {
                var parts = GearCatalog.Split(gear.DefId);
                if (parts == null) continue;
                var index = Run.Gear.IndexOf(gear);
                Run.Gear.RemoveAt(index);
                Run.Gear.InsertRange(index, parts.Select(id => new GearInstance { DefId = id }));
                equipment.Remove(gear.Token);
            }
        }

        /// <summary>
        /// Rewinding a fight: each player unit's card is kept under its placement reference, so the
        /// game's re-placement brings back the same card, tier and gear.
        /// </summary>
        public void PrepareReplay()
        {
            replay.Clear();
            foreach (var entry in deployed.Where(d => d.Reference != null && d.State != null && d.State.Player && d.State.InstanceKey != null))
                replay[entry.Reference] = entry.State.InstanceKey;
            BattleEffects.ResetBattle();
            battleTime = 0;
            deployed.Clear();
            controller.InBattle = false;
        }

        // ---------------------------------------------------------------- native UI

        public static void ResetNativeUiCache()
        {
            uiFrame = -1; uiHidden = uiMenuOpen = false;
            startButtonRight = null; unitRowTop = objectiveBottom = null;
        }

        /// <summary>
        /// Read every frame by several objects, so the game's screens are probed once a frame.
        /// </summary>
        static void ProbeNativeUi()
        {
            if (uiFrame == Time.frameCount) return;
            uiFrame = Time.frameCount;
            var ui = PlacementUI.Instance;
            var escape = EscapeMenu.Instance != null && EscapeMenu.Instance.IsOpen;
            var settings = SettingsMenu.Instance != null && SettingsMenu.Instance.IsOpen;
            uiMenuOpen = escape || settings;
            uiHidden = NativeMenuState.ShouldHide(ui != null, escape, false, false, false, false, settings);
            var start = ui == null || ui.StartButton == null || !ui.StartButton.gameObject.activeInHierarchy ? null : ui.StartButton.transform as RectTransform;
            startButtonRight = start == null ? (Vector2?)null : Edge(start, 2, 3);
            var row = UnitRow(ui);
            unitRowTop = row == null ? (float?)null : Edge(row, 1, 2).y;
            var objective = ui == null || ui.ObjectivePanel == null || !ui.ObjectivePanel.gameObject.activeInHierarchy ? null : ui.ObjectivePanel;
            objectiveBottom = objective == null ? (float?)null : Edge(objective, 0, 3).y;
        }

        /// <summary>
        /// The middle of the edge between two of the rect's world corners, in screen points.
        /// </summary>
        static Vector2 Edge(RectTransform rect, int firstCorner, int secondCorner)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return RectTransformUtility.WorldToScreenPoint(null, (corners[firstCorner] + corners[secondCorner]) * .5f);
        }

        static readonly System.Reflection.FieldInfo unitRowField = HarmonyLib.AccessTools.Field(typeof(PlacementUI), "unitLayoutGroup");

        static RectTransform UnitRow(PlacementUI ui)
        {
            var row = ui == null ? null : unitRowField.GetValue(ui) as UILayoutGroup;
            return row == null || !row.gameObject.activeInHierarchy ? null : row.transform as RectTransform;
        }

        public static bool NativeUiHidden { get { ProbeNativeUi(); return uiHidden; } }
        public static bool NativeMenuOpen { get { ProbeNativeUi(); return uiMenuOpen; } }
        public static Vector2? StartButtonRightScreen { get { ProbeNativeUi(); return startButtonRight; } }
        public static float? UnitRowTopScreenY { get { ProbeNativeUi(); return unitRowTop; } }
        public static float? ObjectiveBottomScreenY { get { ProbeNativeUi(); return objectiveBottom; } }
    }
}
