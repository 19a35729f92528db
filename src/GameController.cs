/*
 * Runs one play-through of the mode. It keeps the persisted RunData from RunStore and moves it
 * through the menu, placement, battle and settlement stages, while GameBridge does the scene-side
 * work. The entry points NewGame, StartFreeMode, ContinueGame and ContinueFromResult all end in
 * Launch, which resets the per-encounter flags and asks the bridge to load; the bridge then calls
 * back into PlacementReady, BattleStarted and BattleEnded. Most state changes are followed by Save
 * and UpdateHud, so the save and the HUD track RunData. CanEdit gates the editing actions, and a
 * pending augment or pick choice, or a pending vault, must be settled before a battle can start.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Implements ITacticsActions. The constructor assigns itself to the static Current, so Current
    /// holds the most recently constructed controller.
    /// </summary>
    public sealed class GameController : ITacticsActions
    {
        public static GameController Current;
        /// <summary>
        /// Null means RunStore had no run to load, so most methods return early or fall back when
        /// Run is null.
        /// </summary>
        public RunData Run { get; private set; }
        public readonly MainPlugin Plugin;
        public readonly GameBridge Bridge;
        /// <summary>
        /// Hud is never assigned in this class. While it is null, UpdateHud returns immediately and
        /// Notice only records the status text.
        /// </summary>
        public TacticsHud Hud;
        /// <summary>
        /// MenuOpen, InEncounter and InBattle are read by CanEdit and UpdateHud. Every transition
        /// method sets them together, so they stay consistent with each other.
        /// </summary>
        public bool MenuOpen;
        public bool InEncounter;
        public bool InBattle;
        /// <summary>
        /// True while the sale panel is open. Launch, BattleStarted and FinishRun clear it, so it
        /// never carries over into a new encounter or battle.
        /// </summary>
        private bool selling;
        /// <summary>
        /// True while the free-mode setup panel is shown. A failed StartFreeMode sets it back to
        /// true so the player lands on the setup panel again.
        /// </summary>
        private bool freeSetup;
        /// <summary>
        /// Unscaled time at which Tick next asks the bridge to refresh the roster, which limits
        /// refreshes to one every 0.6 seconds.
        /// </summary>
        private float nextRosterRefresh;
        /// <summary>
        /// Shop, pick, augment, loot, vault and recombine rolls all use this one generator.
        /// </summary>
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Holds the most recent Notice text, which UpdateHud passes to the HUD as Status. Launch
        /// clears it and FinishRun overwrites it.
        /// </summary>
        private string status = "";
        /// <summary>
        /// Per-refresh caches used by MembersFor and TraitDetails. UpdateHud clears both at its
        /// start, so each cache lives for at most one HUD build.
        /// </summary>
        private readonly Dictionary<string, List<TraitMemberView>> memberViews =
            new Dictionary<string, List<TraitMemberView>>();
        private readonly Dictionary<string, string> traitDetails = new Dictionary<string, string>();

        /// <summary>
        /// Compares canonical ids on both sides, so any id that maps to the same canonical augment
        /// counts as held. Returns false when there is no run.
        /// </summary>
        public bool Has(string id)
        {
            return Run != null && Run.Augments.Any(held =>
                AugmentCatalog.CanonicalId(held) == AugmentCatalog.CanonicalId(id));
        }

        /// <summary>
        /// Loads the saved run and then normalises it in memory. The normalisation swaps null
        /// collections for empty ones, strips legacy heart entries, and seeds offer history that a
        /// save may lack.
        /// </summary>
        public GameController(MainPlugin plugin)
        {
            // Current is set before the bridge is constructed, so Current already refers to this
            // controller when GameBridge receives it.
            Current = this;
            Plugin = plugin;
            Run = RunStore.Load();
            Bridge = new GameBridge(this);
            if (Run != null)
            {
                // A save stamped below 47 has FinaleStage cleared to 0 and is then stamped 47.
                // Once the run is saved again, the reset is not repeated.
                if (Run.EncounterRulesVersion < 47)
                {
                    Run.FinaleStage = 0;
                    Run.EncounterRulesVersion = 47;
                }
                // Fields missing from an older save come back as null. Replacing them with empty
                // collections lets the rest of the class add to them and read them without null
                // checks.
                Run.EncounterLastStages = Run.EncounterLastStages ?? new Dictionary<string, int>();
                Run.EncounterLastCustom = Run.EncounterLastCustom ?? new Dictionary<string, bool>();
                Run.RecentEncounterMaps = Run.RecentEncounterMaps ?? new List<string>();
                Run.EncounterUnitIds = Run.EncounterUnitIds ?? new List<string>();
                Run.EncounterStars = Run.EncounterStars ?? new List<int>();
                // The non-short-circuit | makes all three removals run even when an earlier one
                // already found something. The result is true if any of them removed an entry
                // (RemoveAll's count is compared with > 0 before the | applies).
                var removedHearts =
                    Run.Hearts.Remove("legacy") |
                    Run.Augments.Remove("heart_legacy") |
                    Run.PendingChoices.RemoveAll(x => x == "heart_legacy") > 0;
                Run.CardOfferHistory = Run.CardOfferHistory ?? new List<List<string>>();
                Run.AugmentOfferHistory = Run.AugmentOfferHistory ?? new List<List<string>>();
                Run.PickComponents = Run.PickComponents ?? new Dictionary<string, string>();
                // A save with no card history is seeded from its current shop and, if a pick is
                // pending, from the pick offer. OfferHistoryRules.Excluded then has data for the
                // next roll.
                if (Run.CardOfferHistory.Count == 0)
                {
                    if (Run.Shop.Count > 0)
                    {
                        OfferHistoryRules.Remember(Run.CardOfferHistory, Run.Shop.Select(o => o.UnitId));
                    }
                    if (Run.ChoiceKind == "pick")
                    {
                        OfferHistoryRules.Remember(Run.CardOfferHistory, Run.PendingChoices);
                    }
                }
                // The same seeding is done for augment history, but only while an augment choice
                // is pending, because only then are PendingChoices augment ids.
                if (Run.AugmentOfferHistory.Count == 0 && Run.ChoiceKind == "augment")
                {
                    OfferHistoryRules.Remember(Run.AugmentOfferHistory, Run.PendingChoices);
                }
                // Only the legacy-heart cleanup triggers an immediate save. The other
                // normalisation reaches disk at the next Save call.
                if (removedHearts)
                {
                    Save();
                }
            }
        }

        public void Save() { RunStore.Save(Run); }

        /// <summary>
        /// Negative amounts count as 0 and the total is capped at 1,000,000. For example, 999,990
        /// gold plus 50 gives 1,000,000. Gold is then saved and pushed to the bridge display.
        /// </summary>
        public void AddGold(int amount)
        {
            if (Run == null) return;
            Run.Gold = System.Math.Min(1000000, Run.Gold + System.Math.Max(0, amount));
            Save();
            Bridge.RefreshGold();
        }

        /// <summary>
        /// Entering the main menu leaves the encounter and clears all encounter flags. A free-mode
        /// run is replaced by whatever RunStore.Load returns.
        /// </summary>
        public void SceneLoaded(string scene)
        {
            if (scene == "MainMenu")
            {
                Bridge.Leave();
                InEncounter = false;
                InBattle = false;
                freeSetup = false;
                if (Run != null && Run.FreeMode) Run = RunStore.Load();
                // The database load and the menu injection can throw while the menu scene is still
                // setting up. The error is only logged, and the RetryMenu coroutine is started in
                // either case.
                try
                {
                    GameDatabase.Load();
                    Bridge.InjectMenu();
                }
                catch (System.Exception e) { MainPlugin.Log.LogWarning("Menu database not ready: " + e.Message); }
                Plugin.StartCoroutine(Bridge.RetryMenu());
            }
            else if (InEncounter)
            {
                Plugin.StartCoroutine(Bridge.WaitForPlacement());
            }
            UpdateHud();
        }

        /// <summary>
        /// Disables the native main-menu navigation while the mode's own menu is open. The ?. skips
        /// this when the menu buttons do not exist.
        /// </summary>
        public void OpenMode()
        {
            MenuOpen = true;
            MainMenuButtons.Instance?.DisableNavigation();
            UpdateHud();
        }

        /// <summary>
        /// Inside an encounter, closing recovers units with false, saves, and returns to the menu
        /// with MenuOpen still true. Outside one, it simply hides the menu and re-enables native
        /// navigation.
        /// </summary>
        public void CloseMode()
        {
            if (InEncounter)
            {
                Bridge.RecoverAll(false);
                Save();
                InEncounter = false;
                InBattle = false;
                MenuOpen = true;
                Bridge.ReturnToMenu();
            }
            else
            {
                MenuOpen = false;
                MainMenuButtons.Instance?.EnableNavigation();
            }
            UpdateHud();
        }

        /// <summary>
        /// Does nothing while the bridge is loading. Otherwise it archives the stored run, builds a
        /// fresh RunData with three random 1-cost cards and a shop, saves, and launches. Any
        /// exception cancels the bridge load, shows a notice and logs the error; Run keeps whatever
        /// it had been set to before the failure.
        /// </summary>
        public void NewGame()
        {
            if (Bridge.Loading) return;
            try
            {
                GameDatabase.Load();
                // The exception message becomes part of the notice that the catch block shows the
                // player.
                if (!GameDatabase.Ready) throw new System.InvalidOperationException("原版战役尚未加载，请返回后重试。");
                RunStore.Archive();
                Run = new RunData { EncounterRulesVersion = 47 };
                // Three draws of cost 1 with no filters. Unlike free mode, a failed draw aborts
                // the whole start through the exception.
                for (var i = 0; i < 3; i++)
                {
                    var unit = GameDatabase.Draw(random, 1, null, null, null, null);
                    if (unit == null) throw new System.InvalidOperationException("没有可用的一费单位。");
                    GrantCard(unit.Id, 1);
                }
                RollShop();
                Save();
                Launch();
            }
            catch (System.Exception error)
            {
                Bridge.CancelLoad();
                Notice("无法开始：" + error.Message);
                MainPlugin.Log.LogError(error);
                UpdateHud();
            }
        }

        /// <summary>
        /// Ignored during an encounter or while loading. It refreshes the finale estimate before
        /// the setup panel is shown, so the start-encounter limits reflect the loaded database.
        /// </summary>
        public void OpenFreeMode()
        {
            if (InEncounter || Bridge.Loading) return;
            GameDatabase.Load();
            Bridge.RefreshFinaleEstimate();
            freeSetup = true;
            MenuOpen = true;
            UpdateHud();
        }

        public void CloseFreeMode()
        {
            freeSetup = false;
            UpdateHud();
        }

        /// <summary>
        /// The current run is saved and kept in oldRun before being replaced. If anything throws,
        /// the old run is restored and the setup panel reopens with a notice.
        /// </summary>
        public void StartFreeMode(FreeModeOptions options)
        {
            if (Bridge.Loading || InEncounter || options == null) return;
            RunData oldRun = Run;
            try
            {
                GameDatabase.Load();
                if (!GameDatabase.Ready) throw new System.InvalidOperationException("原版数据库尚未加载。");
                Bridge.RefreshFinaleEstimate();
                // Clamping happens before StartStage and StartRound are read below, so the new run
                // starts at a clamped position.
                options.ClampStartEncounter();
                Save();
                // FinaleStage is preset when the start lies past the estimated first boss stage,
                // or on its last round. If the estimate were 6, starting at 7-1 or at 6-LastRound
                // gives 6, and starting at 6-1 gives 0. Infinite gold starts at the same 1,000,000
                // that AddGold caps at.
                Run = new RunData
                {
                    FreeMode = true,
                    Stage = options.StartStage,
                    Round = options.StartRound,
                    FinaleStage = options.StartStage > FinaleRules.EstimatedFirstBossStage ||
                                  (options.StartStage == FinaleRules.EstimatedFirstBossStage && options.StartRound == FinaleRules.LastRound)
                                      ? FinaleRules.EstimatedFirstBossStage
                                      : 0,
                    EncounterRulesVersion = 47,
                    FreeInfiniteGold = options.InfiniteGold,
                    FreeUnlimitedPlacement = options.UnlimitedPlacement,
                    Gold = options.InfiniteGold ? 1000000 : 0
                };
                // Every shop-eligible unit with NativeCost above 0 gets one stack per selected
                // star level. The stacks are made budget-exempt and added straight to the roster,
                // bypassing GrantCard and its merging. With 40 such units and two star levels,
                // that is 80 stacks.
                if (options.AllUnits)
                {
                    foreach (var unit in GameDatabase.Units.Where(u => u.ShopEligible && u.NativeCost > 0))
                    {
                        foreach (var stars in options.SelectedStars())
                        {
                            var card = new CardStack { UnitId = unit.Id, Stars = stars };
                            Inventory.MakeBudgetExempt(card);
                            Run.Roster.Add(card);
                        }
                    }
                }
                else
                {
                    // Three random 1-cost draws. Unlike NewGame, a null draw is just skipped. Each
                    // drawn unit goes through GrantCard once per selected star level, so merging
                    // can combine the copies.
                    for (var i = 0; i < 3; i++)
                    {
                        var unit = GameDatabase.Draw(random, 1, null, null, null, null);
                        if (unit == null) continue;
                        foreach (var stars in options.SelectedStars()) GrantCard(unit.Id, stars);
                    }
                }
                // Three copies of every catalog gear entry, each added as a separate instance.
                if (options.AllEquipment)
                {
                    foreach (var gear in GearCatalog.All)
                        for (var i = 0; i < 3; i++) GrantGear(gear.Id);
                }
                // There is no Save here because Launch saves once it has started the load.
                RollShop();
                Launch();
            }
            catch (System.Exception error)
            {
                Bridge.CancelLoad();
                Run = oldRun;
                freeSetup = true;
                Notice("自由模式加载失败：" + error.Message);
                MainPlugin.Log.LogError(error);
                UpdateHud();
            }
        }

        /// <summary>
        /// A completed run goes to the finish screen, and an out-of-range stage only shows a
        /// notice. A settled win is advanced first, so continuing launches the next round; a
        /// settled loss relaunches the same stage and round.
        /// </summary>
        public void ContinueGame()
        {
            if (Run == null || Run.Dead || Bridge.Loading) return;
            if (Run.Completed)
            {
                FinishRun();
                return;
            }
            if (!FinaleRules.IsValidEncounter(Run.Stage, Run.Round, Run.FinaleStage))
            {
                Notice("关卡超出本局范围。");
                UpdateHud();
                return;
            }
            try
            {
                GameDatabase.Load();
                if (Run.Settled && Run.LastWon) AdvanceAfterWin();
                Launch();
            }
            catch (System.Exception error)
            {
                Bridge.CancelLoad();
                Notice("关卡加载失败：" + error.Message);
                MainPlugin.Log.LogError(error);
                UpdateHud();
            }
        }

        /// <summary>
        /// Throws when there is no run or the stage is out of range; callers turn that into a
        /// notice. If a load is already running it returns without touching any state. Otherwise it
        /// clears the per-encounter flags and results before LoadEncounter, then marks the
        /// encounter active and saves.
        /// </summary>
        private void Launch()
        {
            if (Run != null && Run.Completed)
            {
                FinishRun();
                return;
            }
            if (Run == null || !FinaleRules.IsValidEncounter(Run.Stage, Run.Round, Run.FinaleStage))
            {
                throw new System.InvalidOperationException("关卡超出本局范围。");
            }
            if (Bridge.Loading) return;
            MenuOpen = false;
            freeSetup = false;
            selling = false;
            status = "";
            Run.Settled = false;
            Run.EncounterStarted = false;
            Run.LastWon = false;
            InBattle = false;
            Bridge.LoadEncounter();
            InEncounter = true;
            Save();
        }

        /// <summary>
        /// Called once placement is possible. Order matters here: round payments and merges come
        /// first, then any pending choice is repaired, then the vault is prepared, and only if no
        /// choice is open is a new augment or pick offered. An empty shop is refilled last.
        /// </summary>
        public void PlacementReady()
        {
            if (Run == null) return;
            PayNewRoundAugments();
            MergeAvailableCards();
            if (Run.ChoiceKind == "augment") EnsureAugmentChoiceState();
            if (Run.ChoiceKind == "pick") EnsurePickComponents();
            // An augment choice left with no entries is dropped, so the due-offer check below can
            // run on this same call.
            if (Run.ChoiceKind == "augment" && Run.PendingChoices.Count == 0) Run.ChoiceKind = null;
            if (Run.PendingVault)
            {
                // A vault flagged by AdvanceAfterWin is rolled here on first entry. The 60-second
                // deadline is set only once, in UTC ticks, so reloading placement does not extend
                // it.
                if (Run.Vault.Count == 0) RollVault();
                if (Run.VaultDeadlineUtc <= 0) Run.VaultDeadlineUtc = System.DateTime.UtcNow.AddSeconds(60).Ticks;
            }
            if (string.IsNullOrEmpty(Run.ChoiceKind))
            {
                // Augments take precedence over free picks in the same round. AugmentRounds and
                // PickRounds hold the Run.Serial values already served, so each offer happens at
                // most once per serial.
                if (Rules.NeedAugment(Run.Stage, Run.Round) && !Run.AugmentRounds.Contains(Run.Serial))
                    OfferAugments();
                else if (Rules.NeedFreePick(Run.Stage, Run.Round) && !Run.PickRounds.Contains(Run.Serial))
                    OfferPick();
            }
            if (Run.Shop.Count == 0) RollShop();
            Save();
            UpdateHud();
        }

        /// <summary>
        /// Runs each frame during an encounter. Once the deadline has passed, the vault is
        /// auto-claimed outside battle, but only while no choice is open, because ClaimVault may
        /// itself open an augment choice.
        /// </summary>
        public void Tick(float dt)
        {
            if (!InEncounter || Run == null) return;
            Bridge.Tick(dt);
            if (!InBattle && Run.PendingVault && Run.VaultDeadlineUtc > 0)
            {
                if (System.DateTime.UtcNow.Ticks >= Run.VaultDeadlineUtc && string.IsNullOrEmpty(Run.ChoiceKind))
                {
                    ClaimVault();
                }
            }
            if (Time.unscaledTime > nextRosterRefresh)
            {
                // Example: a refresh at unscaled time 10.0 schedules the next one for 10.6.
                nextRosterRefresh = Time.unscaledTime + 0.6f;
                Bridge.RefreshRoster();
            }
        }

        /// <summary>
        /// With no run, starting is allowed. The checks run in this order: completed run, bridge
        /// ready, open choice. A pending vault is then claimed on the player's behalf, and
        /// ChoiceKind is checked again because an augment reward in the vault opens a choice. Unit
        /// count bounds come last.
        /// </summary>
        public bool CanStart()
        {
            if (Run == null) return true;
            if (Run.Completed) return false;
            if (!Bridge.Ready)
            {
                Notice("正在恢复布阵，请稍候。");
                return false;
            }
            if (!string.IsNullOrEmpty(Run.ChoiceKind))
            {
                Notice("请先完成当前选择。");
                return false;
            }
            if (Run.PendingVault) ClaimVault();
            if (!string.IsNullOrEmpty(Run.ChoiceKind)) return false;
            if (Bridge.PlayerCount == 0) { Notice("请先放置至少一个单位。"); return false; }
            if (Bridge.PlayerCount > Bridge.UnitLimit)
            {
                Notice("队伍人数超过上限，请先移除单位。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The InBattle guard makes repeated calls harmless. Trait counts are snapshotted into
        /// LastTraits, and the positively counted traits into LastFactions; AdvanceAfterWin and the
        /// out-of-encounter HUD read these later. HiddenRolls starts at 5 and each RollShop lowers
        /// it by one.
        /// </summary>
        public void BattleStarted()
        {
            if (InBattle || Run == null) return;
            selling = false;
            InBattle = true;
            Run.EncounterStarted = true;
            Run.LastTraits = Bridge.TraitCounts(player: true);
            Run.LastFactions = Run.LastTraits.Where(x => x.Value > 0).Select(x => x.Key).ToList();
            Run.HiddenRolls = 5;
            Bridge.BeginEffects();
            Save();
            UpdateHud();
        }

        /// <summary>
        /// The Settled flag stops a second settlement of the same encounter. FinaleStage is chosen
        /// from this result before ShouldComplete reads it, and the win streak is updated before
        /// streak gold is paid.
        /// </summary>
        public void BattleEnded(bool won)
        {
            if (Run == null || Run.Settled) return;
            Run.Settled = true;
            Run.LastWon = won;
            InBattle = false;
            Run.FinaleStage = FinaleRules.SelectStageAfterWin(
                Run.Stage, Run.Round, won, Bridge.IsSixTankEncounter, Run.FinaleStage);
            if (won) CampaignEncounterBuilder.RecordWin(Run);
            Run.WinStreak = EconomyRules.NextWinStreak(Run.WinStreak, won);
            if (won) Run.Gold += EconomyRules.WinStreakGold(Run.WinStreak);
            Bridge.RecoverAll(true);
            if (!won)
            {
                // Health is floored at 0, and reaching 0 marks the run dead. Example: 5 health and
                // 8 damage gives 0 and Dead.
                Run.Health = System.Math.Max(0, Run.Health - Rules.LossDamage(Run.Stage, Has("cursed_crown")));
                Run.Dead = Run.Health == 0;
            }
            // A dead run skips both the intentional_loss reward (5 gold and a free roll) and the
            // post-settlement heal.
            if (!Run.Dead)
            {
                if (!won && Has("intentional_loss"))
                {
                    Run.Gold += 5;
                    Run.FreeRolls++;
                }
                Run.Health = AugmentRules.HealAfterSettlement(Run.Health, Run.MaxHealth, Has("cruel_pact"));
            }
            if (FinaleRules.ShouldComplete(Run.Stage, Run.Round, won, Run.FinaleStage))
            {
                MarkCompleted();
                Notice("通关成功");
            }
            Save();
            MainPlugin.Log.LogInfo("Encounter settled " + Run.Stage + "-" + Run.Round +
                                   " won=" + won + " hp=" + Run.Health);
            UpdateHud();
        }

        /// <summary>
        /// A loss returns to the menu without advancing; ContinueGame later relaunches the same
        /// stage and round. A win advances and launches the next encounter, with load failures
        /// reported the same way as in ContinueGame.
        /// </summary>
        public void ContinueFromResult()
        {
            if (Run == null || !Run.Settled) return;
            if (Run.Completed)
            {
                FinishRun();
                return;
            }
            if (!Run.LastWon)
            {
                MenuOpen = true;
                Bridge.ReturnToMenu();
                InEncounter = false;
                return;
            }
            try
            {
                AdvanceAfterWin();
                Launch();
            }
            catch (System.Exception error)
            {
                Bridge.CancelLoad();
                Notice("关卡加载失败：" + error.Message);
                MainPlugin.Log.LogError(error);
                UpdateHud();
            }
        }

        /// <summary>
        /// Safe to call twice because of the early return. A completed run counts one more win and
        /// drops any pending vault and choice, so nothing is left open on the finish screen.
        /// </summary>
        private void MarkCompleted()
        {
            if (Run.Completed) return;
            Run.Completed = true;
            Run.Wins++;
            Run.PendingVault = false;
            Run.Vault.Clear();
            Run.VaultDeadlineUtc = 0;
            Run.ChoiceKind = null;
            Run.PendingChoices.Clear();
            Save();
        }

        /// <summary>
        /// Shows the menu with the success status. It leaves the encounter scene only when one is
        /// active, so it also works from the menu after ContinueGame.
        /// </summary>
        private void FinishRun()
        {
            MenuOpen = true;
            selling = false;
            freeSetup = false;
            status = "通关成功";
            if (InEncounter)
            {
                InEncounter = false;
                InBattle = false;
                Bridge.ReturnToMenu();
            }
            UpdateHud();
        }

        /// <summary>
        /// Either finishes the run or moves it to the next stage and round. Neutral-round loot is
        /// granted before income is paid, so loot gold raises the interest base. At stage 5 and
        /// later, a neutral round only flags a vault, which PlacementReady rolls.
        /// </summary>
        private void AdvanceAfterWin()
        {
            if (Run.Completed || FinaleRules.ShouldComplete(Run.Stage, Run.Round, Run.LastWon, Run.FinaleStage))
            {
                MarkCompleted();
                FinishRun();
                return;
            }
            if (Rules.IsNeutral(Run.Stage, Run.Round))
            {
                if (Run.Stage >= 5)
                {
                    Run.PendingVault = true;
                    Run.VaultDeadlineUtc = 0;
                    Run.Vault.Clear();
                }
                else if (Run.Stage == 1) NoviceLoot();
                else NeutralLoot(0);
            }
            Run.Wins++;
            // Income is 5 plus interest of a tenth of gold, capped at 5 (7 with rich_get_richer),
            // plus pirate interest. With 37 gold that is 5 + 3 = 8. With 90 gold and
            // rich_get_richer it is 5 + 7 = 12. Pirate interest uses the count snapshotted at
            // battle start.
            Run.Gold += 5 + System.Math.Min(Has("rich_get_richer") ? 7 : 5, Run.Gold / 10) +
                        TraitRules.PirateInterest(Run.LastTraits.TryGetValue("pirate", out var pirateCount) ? pirateCount : 0);
            // Vault bonuses whose key ends in ":payday" add their stored value every won round.
            foreach (var bonus in Run.Bonuses)
                if (bonus.Key.EndsWith(":payday")) Run.Gold += bonus.Value;
            GrantExperience(2);
            // The secret thresholds stack. At 21 the run gets both the two free rolls and the 20
            // experience, and at 30 it also gets 15 gold.
            if (Run.LastTraits.TryGetValue("secret", out var secretCount))
            {
                if (secretCount >= 9) Run.FreeRolls += 2;
                if (secretCount >= 21) GrantExperience(20);
                if (secretCount >= 30) Run.Gold += 15;
            }
            // Rules.Advance returns the new stage at index 0 and the new round at index 1.
            var next = Rules.Advance(Run.Stage, Run.Round);
            Run.Stage = next[0];
            Run.Round = next[1];
            // The won encounter's identity, map and enemy lists are cleared, so none of them carry
            // into the next round's encounter fields.
            Run.Settled = false;
            Run.EncounterStarted = false;
            Run.EncounterId = null;
            Run.EncounterVariant = null;
            Run.EncounterMapId = null;
            Run.EncounterUnitIds.Clear();
            Run.EncounterStars.Clear();
            if (Has("trade_sector")) Run.FreeRolls++;
            PayNewRoundAugments();
            // A locked shop keeps its offers, including bought slots, across the round.
            if (!Run.Locked) RollShop();
            Save();
        }

        /// <summary>
        /// Stage-1 loot passes the current round as the opening round, while NeutralLoot is called
        /// with 0 on later stages.
        /// </summary>
        private void NoviceLoot()
        {
            NeutralLoot(Run.Round);
        }

        /// <summary>
        /// Gear drops grant the dropped id. Card drops grant a random 1-star card whose cost is the
        /// drop's Amount. Any other kind is added as gold.
        /// </summary>
        private void NeutralLoot(int openingRound)
        {
            foreach (var drop in OpeningLootRules.Roll(random, openingRound))
            {
                if (drop.Kind == "gear") GrantGear(drop.Id);
                else if (drop.Kind == "card") GrantRandomCard(drop.Amount, 1);
                else Run.Gold += drop.Amount;
            }
        }

        /// <summary>
        /// Unknown ids are ignored. Star levels are snapshotted by token before Inventory.Add, so
        /// any pre-existing stack whose stars changed (because it merged up) is added to the
        /// reclaim list; the bridge then pulls those cards off the board.
        /// </summary>
        public void GrantCard(string id, int stars)
        {
            if (Run == null || GameDatabase.Find(id) == null) return;
            var before = Run.Roster.ToDictionary(x => x.Token, x => x.Stars);
            var reclaim = Inventory.Add(Run.Roster, id, stars, Bridge.ProtectedCards, OnCardUpgrade);
            reclaim.AddRange(Run.Roster.Where(x =>
                before.ContainsKey(x.Token) && before[x.Token] != x.Stars).Select(x => x.Token));
            Bridge.ReclaimCards(reclaim);
        }

        /// <summary>
        /// Same snapshot-and-reclaim pattern as GrantCard, but it only merges what is already in
        /// the roster.
        /// </summary>
        private void MergeAvailableCards()
        {
            var before = Run.Roster.ToDictionary(x => x.Token, x => x.Stars);
            var reclaim = Inventory.Merge(Run.Roster, Bridge.ProtectedCards, OnCardUpgrade);
            reclaim.AddRange(Run.Roster.Where(x =>
                before.ContainsKey(x.Token) && before[x.Token] != x.Stars).Select(x => x.Token));
            Bridge.ReclaimCards(reclaim);
        }

        /// <summary>
        /// When no unit of that cost can be drawn, gold is paid instead: the cost itself, or 99
        /// when the cost is 999. For example, cost 4 gives 4 gold.
        /// </summary>
        public void GrantRandomCard(int cost, int stars)
        {
            var unit = GameDatabase.Draw(random, cost, null, null, null, null);
            if (unit == null) { Run.Gold += cost == 999 ? 99 : cost; return; }
            GrantCard(unit.Id, stars);
        }

        /// <summary>
        /// Ids missing from the catalog are dropped without granting anything.
        /// </summary>
        public void GrantGear(string id)
        {
            if (GearCatalog.Find(id) != null)
                Run.Gear.Add(new GearInstance { DefId = id });
        }

        /// <summary>
        /// Rules.GrantXp returns the new level at index 0 and the leftover experience at index 1.
        /// </summary>
        private void GrantExperience(int amount)
        {
            var leveled = Rules.GrantXp(Run.Level, Run.Experience, amount);
            Run.Level = leveled[0];
            Run.Experience = leveled[1];
        }

        /// <summary>
        /// The infinite-gold flag only takes effect in free mode, so a normal run always pays.
        /// </summary>
        private void SpendGold(int amount)
        {
            Run.Gold = Rules.GoldAfterSpend(Run.Gold, amount, Run.FreeMode && Run.FreeInfiniteGold);
        }

        public bool CanBuyExperience()
        {
            return CanEdit() && AugmentRules.CanBuyExperience(Run.Gold, Run.Health, Has("cruel_pact"));
        }

        /// <summary>
        /// With cruel_pact, experience costs 6 health instead of 4 gold, which matches the XpCost
        /// shown in the HUD. The amount gained depends on that choice and on level_up.
        /// </summary>
        public void BuyExperience()
        {
            if (!CanBuyExperience()) return;
            var usesHealth = Has("cruel_pact");
            if (usesHealth) Run.Health -= 6;
            else SpendGold(4);
            GrantExperience(AugmentRules.PurchasedExperience(usesHealth, Has("level_up")));
            Save();
            Bridge.RefreshPopulation();
            UpdateHud();
            NativeUiAudio.UnitCardClick();
        }

        /// <summary>
        /// Editing needs an active, loaded encounter, outside battle, with the round neither
        /// settled nor completed, and no open choice. Callers add their own PendingVault check
        /// where the vault should block the action.
        /// </summary>
        private bool CanEdit()
        {
            return InEncounter && Bridge.Ready && !InBattle && Run != null &&
                   !Run.Completed && !Run.Settled &&
                   string.IsNullOrEmpty(Run.ChoiceKind);
        }

        /// <summary>
        /// The index must be within the shop and gold must cover the cost. A bought offer stays in
        /// its slot flagged Bought, so indexes of the other offers do not shift.
        /// </summary>
        public void Buy(int index)
        {
            if (!CanEdit() || Run.PendingVault || index < 0 || index >= Run.Shop.Count) return;
            var offer = Run.Shop[index];
            if (offer.Bought || Run.Gold < offer.Cost) return;
            SpendGold(offer.Cost);
            offer.Bought = true;
            GrantCard(offer.UnitId, offer.Stars);
            Save();
            Bridge.RefreshAllowed();
            UpdateHud();
            NativeUiAudio.UnitPurchased(GameDatabase.Find(offer.UnitId));
        }

        /// <summary>
        /// Up to five draws, skipping ids in recent card history. Null draws leave the shop shorter
        /// than five. The new offer is then remembered in the history.
        /// </summary>
        private void RollShop()
        {
            var excluded = OfferHistoryRules.Excluded(Run.CardOfferHistory);
            Run.Shop.Clear();
            for (var i = 0; i < 5; i++)
            {
                var unit = GameDatabase.ShopDraw(random, Run, excluded, true);
                if (unit != null) Run.Shop.Add(new Offer { UnitId = unit.Id, Cost = unit.Cost });
            }
            OfferHistoryRules.Remember(Run.CardOfferHistory, Run.Shop.Select(o => o.UnitId));
            if (Run.HiddenRolls > 0) Run.HiddenRolls--;
            // prismatic_ticket gives a chance of one free roll on every shop roll, including the
            // automatic roll after each win.
            if (Has("prismatic_ticket") && AugmentRules.TicketAward(random.NextDouble())) Run.FreeRolls++;
        }

        /// <summary>
        /// While the vault is pending, a refresh costs 1 gold and rerolls the vault instead of the
        /// shop. Otherwise a free roll is used if one is held, else 2 gold; wise_spending may then
        /// grant experience.
        /// </summary>
        public void Refresh()
        {
            if (!CanEdit()) return;
            if (Run.PendingVault)
            {
                if (Run.Gold < 1) return;
                SpendGold(1);
                RollVault();
            }
            else
            {
                var free = Run.FreeRolls > 0;
                if (!free && Run.Gold < 2) return;
                if (!free) SpendGold(2); else Run.FreeRolls--;
                RollShop();
                var wise = Rules.RefreshExperience(Has("wise_spending"), false);
                if (wise > 0)
                {
                    GrantExperience(wise);
                    Bridge.RefreshPopulation();
                    Hud?.Notify("明智消费：经验 +" + wise);
                }
            }
            Save();
            UpdateHud();
            NativeUiAudio.UnitCardHover();
        }

        /// <summary>
        /// A locked shop is skipped by the automatic roll in AdvanceAfterWin. Manual refreshes
        /// still replace it.
        /// </summary>
        public void ToggleLock()
        {
            if (!CanEdit() || Run.PendingVault) return;
            Run.Locked = !Run.Locked;
            Save();
            UpdateHud();
        }

        public void OpenSales()
        {
            if (!CanEdit() || Run.PendingVault) return;
            selling = true;
            UpdateHud();
        }

        public void CloseSales()
        {
            selling = false;
            UpdateHud();
        }

        /// <summary>
        /// The instance form matches by token alone, while the grouped form also skips empty and
        /// protected stacks. The bridge reclaims the card before it leaves the roster, and the sale
        /// price depends on cost and stars.
        /// </summary>
        public void Sell(string key)
        {
            if (!CanEdit() || Run.PendingVault) return;
            CardStack card;
            // Keys are either "instance:" plus a token (9-character prefix) or "unitId|stars". The
            // grouped form takes the first owned, unprotected stack with that unit and star.
            if (key.StartsWith("instance:"))
            {
                card = Run.Roster.FirstOrDefault(x => x.Token == key.Substring(9));
            }
            else
            {
                var parts = key.Split('|');
                // Keys that do not split into exactly two parts with a numeric star level are
                // ignored.
                if (parts.Length != 2 || !int.TryParse(parts[1], out var star)) return;
                var protectedTokens = Bridge.ProtectedCards;
                card = Run.Roster.FirstOrDefault(x => x.UnitId == parts[0] && x.Stars == star && x.Count > 0 && !protectedTokens.Contains(x.Token));
            }
            if (card == null) return;
            var unit = GameDatabase.Find(card.UnitId);
            if (unit == null) return;
            Bridge.ReclaimCards(new[] { card.Token });
            Run.Roster.Remove(card);
            Run.Gold += Rules.SalePrice(unit.Cost, card.Stars);
            Save();
            Bridge.RefreshRoster();
            UpdateHud();
        }

        /// <summary>
        /// After the bridge unequips, the roster is merged again, because the freed card can now
        /// combine with matching stacks. Stacks whose stars changed are reclaimed.
        /// </summary>
        public void Unequip(string instanceKey)
        {
            if (!CanEdit()) return;
            Bridge.Unequip(instanceKey);
            var before = Run.Roster.ToDictionary(x => x.Token, x => x.Stars);
            var reclaim = Inventory.Merge(Run.Roster, Bridge.ProtectedCards, OnCardUpgrade);
            reclaim.AddRange(Run.Roster.Where(x =>
                before.ContainsKey(x.Token) && before[x.Token] != x.Stars).Select(x => x.Token));
            Bridge.ReclaimCards(reclaim);
            Save();
            UpdateHud();
        }

        /// <summary>
        /// Rolls a same-tier set, skipping recent augment history. With at_what_cost, one offered
        /// augment is applied at random and the round is marked served without opening a choice.
        /// </summary>
        private void OfferAugments()
        {
            var factions = GameDatabase.Factions.Keys.ToArray();
            var offered = AugmentCatalog.RollSameTier(random, Run.Augments, factions,
                OfferHistoryRules.Excluded(Run.AugmentOfferHistory));
            OfferHistoryRules.Remember(Run.AugmentOfferHistory, offered);
            if (offered.Count > 0 && Has("at_what_cost"))
            {
                ApplyAugment(offered[random.Next(offered.Count)]);
                if (!Run.AugmentRounds.Contains(Run.Serial)) Run.AugmentRounds.Add(Run.Serial);
                Run.PendingChoices.Clear();
                Run.ChoiceKind = null;
                Save();
                return;
            }
            // When nothing can be offered, the round is not added to AugmentRounds, so a later
            // PlacementReady in the same serial tries again.
            if (offered.Count == 0) return;
            Run.ChoiceKind = "augment";
            Run.PendingChoices = offered;
            // The tier is taken from the first offer, which is valid because RollSameTier's
            // results are treated as one tier. Reroll flags and counts are built with one entry
            // per offer, starting at false and 0.
            Run.ChoiceTier = AugmentCatalog.Find(offered[0]).Tier;
            Run.ChoiceRerolled = offered.Select(x => false).ToList();
            Run.ChoiceRerollCounts = offered.Select(x => 0).ToList();
            Run.ChoiceSeen = offered.ToList();
            Save();
        }

        /// <summary>
        /// A pending offer with unknown ids or mixed tiers is replaced by a fresh roll. Otherwise
        /// the reroll counts are restored and the rerolled flags padded to match the offer size,
        /// which lets CanRerollChoice index both lists.
        /// </summary>
        private void EnsureAugmentChoiceState()
        {
            var defs = Run.PendingChoices.Select(AugmentCatalog.Find).Where(a => a != null).ToList();
            if (defs.Count != Run.PendingChoices.Count || defs.Select(a => a.Tier).Distinct().Count() > 1)
            {
                OfferAugments();
                return;
            }
            if (defs.Count == 0) return;
            Run.ChoiceTier = defs[0].Tier;
            Run.ChoiceRerollCounts = AugmentRerollRules.Restore(
                Run.ChoiceRerollCounts, Run.ChoiceRerolled, Run.PendingChoices.Count);
            while (Run.ChoiceRerolled.Count < Run.PendingChoices.Count) Run.ChoiceRerolled.Add(false);
        }

        /// <summary>
        /// A slot can be rerolled only during an augment choice with a valid index and rerolls
        /// remaining. At least one eligible augment of the same tier must also exist outside recent
        /// history and the current offer.
        /// </summary>
        private bool CanRerollChoice(int index)
        {
            if (Run == null || Run.ChoiceKind != "augment" || index < 0 ||
                index >= Run.PendingChoices.Count ||
                index >= Run.ChoiceRerollCounts.Count ||
                AugmentRerollRules.Remaining(Run.ChoiceRerollCounts[index]) <= 0)
            {
                return false;
            }
            var factions = GameDatabase.Factions.Keys.ToArray();
            var excluded = OfferHistoryRules.Excluded(Run.AugmentOfferHistory)
                .Concat(Run.PendingChoices).Distinct().ToArray();
            return AugmentCatalog.Eligible(Run.Augments, factions, Run.ChoiceTier, excluded).Count > 0;
        }

        /// <summary>
        /// Replaces just one slot with a random eligible augment of the same tier and counts the
        /// reroll. The new id goes into ChoiceSeen, and the whole current offer is remembered in
        /// history.
        /// </summary>
        public void RerollChoice(int index)
        {
            if (!InEncounter || InBattle || !Bridge.Ready || !CanRerollChoice(index))
            {
                return;
            }
            var factions = GameDatabase.Factions.Keys.ToArray();
            var excluded = OfferHistoryRules.Excluded(Run.AugmentOfferHistory).Concat(Run.PendingChoices).Distinct().ToArray();
            var fresh = AugmentCatalog.Eligible(Run.Augments, factions, Run.ChoiceTier, excluded);
            Run.PendingChoices[index] = fresh[random.Next(fresh.Count)].Id;
            Run.ChoiceRerollCounts[index]++;
            Run.ChoiceRerolled[index] = true;
            Run.ChoiceSeen.Add(Run.PendingChoices[index]);
            OfferHistoryRules.Remember(Run.AugmentOfferHistory, Run.PendingChoices);
            Save();
            UpdateHud();
        }

        /// <summary>
        /// Up to five free-pick units. Each drawn id is added to the exclusion set, so the offer
        /// holds no duplicates. An empty result cancels the pick.
        /// </summary>
        private void OfferPick()
        {
            Run.ChoiceKind = "pick";
            Run.PendingChoices.Clear();
            Run.PickComponents.Clear();
            var excluded = OfferHistoryRules.Excluded(Run.CardOfferHistory);
            for (var i = 0; i < 5; i++)
            {
                var unit = GameDatabase.ShopDraw(random, Run, excluded, false);
                if (unit == null) continue;
                Run.PendingChoices.Add(unit.Id);
                excluded.Add(unit.Id);
            }
            OfferHistoryRules.Remember(Run.CardOfferHistory, Run.PendingChoices);
            EnsurePickComponents();
            if (Run.PendingChoices.Count == 0) Run.ChoiceKind = null;
            Save();
        }

        /// <summary>
        /// Existing component assignments are kept if they still name a component gear. Missing or
        /// invalid ones get a new random component, so every offered unit has an entry for Choose
        /// to read.
        /// </summary>
        private void EnsurePickComponents()
        {
            foreach (var unitId in Run.PendingChoices)
            {
                string component;
                if (Run.PickComponents.TryGetValue(unitId, out component) &&
                    GearCatalog.Find(component)?.Component == true)
                {
                    continue;
                }
                Run.PickComponents[unitId] = GearCatalog.RandomId(random, true, false);
            }
        }

        /// <summary>
        /// Ids outside the current offer are ignored, as is an augment already held. A pick grants
        /// the unit at 1 star plus its assigned component, then marks the serial served.
        /// </summary>
        public void Choose(string id)
        {
            if (!InEncounter || InBattle || Run == null || !Run.PendingChoices.Contains(id)) return;
            if (Run.ChoiceKind == "augment")
            {
                if (Has(id)) return;
                ApplyAugment(id);
                if (!Run.AugmentRounds.Contains(Run.Serial)) Run.AugmentRounds.Add(Run.Serial);
            }
            else if (Run.ChoiceKind == "pick")
            {
                EnsurePickComponents();
                GrantCard(id, 1);
                GrantGear(Run.PickComponents[id]);
                Run.PickComponents.Clear();
                Run.PickRounds.Add(Run.Serial);
            }
            Run.PendingChoices.Clear();
            Run.ChoiceKind = null;
            Save();
            Bridge.RefreshAllowed();
            UpdateHud();
        }

        /// <summary>
        /// The catalog's canonical id is what gets stored, so later Has checks and the switch below
        /// all see one id. Emblems go to a fixed trait or to random traits, and a faction augment
        /// adds a heart.
        /// </summary>
        private void ApplyAugment(string id)
        {
            var definition = AugmentCatalog.Find(id);
            if (definition == null || Has(definition.Id)) return;
            id = definition.Id;
            Run.Augments.Add(id);
            if (definition.EmblemCount > 0)
            {
                if (definition.EmblemTrait != null)
                {
                    for (var i = 0; i < definition.EmblemCount; i++) GrantGear("emblem_" + definition.EmblemTrait);
                }
                else foreach (var gear in EmblemRules.RandomGear(random, definition.EmblemCount)) GrantGear(gear);
            }
            if (definition.Faction != null) AddHeart(definition.Faction);
            switch (id)
            {
                case "tiny_titans": Run.Health += 20; Run.MaxHealth += 20; break;
                case "spoon": GrantExperience(10); break;
                case "rich_get_richer": Run.Gold += 10; break;
                case "windfall_silver": Run.Gold += 20; break;
                case "windfall_gold": Run.Gold += 30; break;
                case "windfall_prismatic": Run.Gold += 40; break;
                case "grab_bag": for (var i = 0; i < 2; i++) GrantGear(GearCatalog.RandomId(random, true, false)); break;
                case "threes_company": for (var i = 0; i < 3; i++) GrantRandomCard(3, 2); break;
                case "five_cost_two_star": GrantRandomCard(5, 2); break;
                case "gold_twenty_one": Run.Gold += 21; break;
                case "dont_miss":
                    foreach (var unit in GameDatabase.Units.Where(u => u.ShopEligible && u.NativeCost > 0 && u.Cost == 1).ToArray()) GrantCard(unit.Id, 1);
                    break;
                case "hearts_gold":
                    foreach (var key in AugmentCatalog.RollHearts(random, false, GameDatabase.Factions.Keys)) AddHeart(key);
                    break;
                case "hearts_prismatic":
                    foreach (var key in AugmentCatalog.RollHearts(random, true, null)) AddHeart(key);
                    break;
                case "trade_sector": Run.FreeRolls++; break;
                case "sword_overflow": for (var i = 0; i < 4; i++) GrantGear("sword"); break;
                case "belt_overflow": for (var i = 0; i < 4; i++) GrantGear("belt"); break;
                case "glove_overflow": for (var i = 0; i < 4; i++) GrantGear("glove"); break;
                case "bow_overflow": for (var i = 0; i < 4; i++) GrantGear("bow"); break;
                case "scythe_overflow": for (var i = 0; i < 4; i++) GrantGear("scythe"); break;
                case "staff_overflow": for (var i = 0; i < 4; i++) GrantGear("staff"); break;
                case "pistol_overflow": for (var i = 0; i < 4; i++) GrantGear("pistol"); break;
                // Every gear with an upgrade path becomes its "radiant_" counterpart in place. If
                // none could be upgraded, a random radiant gear is granted instead.
                case "quality_over_quantity":
                    var upgraded = false;
                    foreach (var gear in Run.Gear)
                    {
                        var definitionForGear = GearCatalog.Find(gear.DefId);
                        if (!EconomyRules.CanUpgrade(definitionForGear)) continue;
                        gear.DefId = "radiant_" + definitionForGear.Id;
                        upgraded = true;
                    }
                    if (!upgraded) GrantGear(GearCatalog.RandomId(random, false, true));
                    Bridge.RefreshEquipment();
                    break;
                // Below level 6, the level is raised to 6 with experience reset to 0. After that,
                // 4 experience is granted at any level.
                case "at_what_cost":
                    if (Run.Level < 6) { Run.Level = 6; Run.Experience = 0; }
                    GrantExperience(4);
                    break;
                case "radiant_relics": for (var i = 0; i < 2; i++) GrantGear(GearCatalog.RandomId(random, false, true)); break;
                // Starts a six-round counter and records the current serial. PayNewRoundAugments
                // then passes both to AugmentRules.GrowthExperience.
                case "explosive_growth":
                    Run.GrowthRoundsRemaining = 6;
                    Run.GrowthLastPaidSerial = Run.Serial;
                    break;
                case "four_cost_reinforcements": GrantRandomCard(4, 2); break;
                case "dd_block":
                    Run.Gold += 4;
                    Run.DdLastPaidSerial = Run.Serial;
                    break;
                case "one_two_two_three":
                    foreach (var cost in new[] { 1, 2, 2, 3 }) GrantRandomCard(cost, 1);
                    break;
                case "roll_for_days": Run.FreeRolls += 15; break;
                case "recombobulator": RecombineCards(); break;
            }
            Bridge.RefreshPopulation();
        }

        /// <summary>
        /// Passed to Inventory as the upgrade callback. With star_up_luck, each call adds one free
        /// roll.
        /// </summary>
        private void OnCardUpgrade() { if (Has("star_up_luck")) Run.FreeRolls++; }

        /// <summary>
        /// Runs from both PlacementReady and AdvanceAfterWin. The last-paid serial fields are
        /// passed by ref, so AugmentRules decides whether this serial has already been paid.
        /// </summary>
        private void PayNewRoundAugments()
        {
            if (Has("explosive_growth"))
            {
                var growth = AugmentRules.GrowthExperience(
                    Run.Serial, ref Run.GrowthRoundsRemaining, ref Run.GrowthLastPaidSerial);
                if (growth > 0)
                {
                    GrantExperience(growth);
                    Bridge.RefreshPopulation();
                }
            }
            if (Has("dd_block"))
            {
                Run.FreeRolls += AugmentRules.RoundFreeRoll(Run.Serial, ref Run.DdLastPaidSerial);
            }
        }

        /// <summary>
        /// Every card is reclaimed from the board first. Each stack then becomes a random unit one
        /// cost higher, keeping its token and stars, so a 2-cost card draws from cost 3. Cards with
        /// no draw or an unknown unit are left as they were.
        /// </summary>
        private void RecombineCards()
        {
            var existing = Run.Roster.ToArray();
            Bridge.ReclaimCards(existing.Select(c => c.Token));
            foreach (var card in existing)
            {
                var current = GameDatabase.Find(card.UnitId);
                if (current == null) continue;
                var replacement = GameDatabase.Draw(random, current.Cost + 1, null, null, null, null);
                if (replacement != null) card.UnitId = replacement.Id;
            }
        }

        /// <summary>
        /// Only keys in HeartFactions or recognised classes are counted; a heart for any other key
        /// is dropped. Repeated hearts for one key increase its count.
        /// </summary>
        private void AddHeart(string key)
        {
            if (!AugmentCatalog.HeartFactions.Contains(key) && !ClassRules.IsClass(key)) return;
            if (!Run.Hearts.ContainsKey(key)) Run.Hearts[key] = 0;
            Run.Hearts[key]++;
        }

        private Reward GearReward(bool component, bool radiant = false)
        {
            var id = GearCatalog.RandomId(random, component, radiant);
            return new Reward { Kind = "gear", Id = id, Label = GearCatalog.Find(id).Name };
        }

        /// <summary>
        /// Mirrors GrantRandomCard: with no unit of that cost, the reward becomes gold of the cost,
        /// or 99 for 999.
        /// </summary>
        private Reward CardReward(int cost, int stars = 1)
        {
            var unit = GameDatabase.Draw(random, cost, null, null, null, null);
            return unit == null
                ? new Reward { Kind = "gold", Amount = cost == 999 ? 99 : cost, Label = "金币" }
                : new Reward { Kind = "card", Id = unit.Id, Stars = stars, Label = unit.Name + " " + stars + "星" };
        }

        /// <summary>
        /// Mod factions count as active with any positive count, provided they have members. Other
        /// traits use EconomyRules.TraitActive on the last snapshotted count.
        /// </summary>
        private string[] ActiveBonusFactions()
        {
            return Run.LastTraits
                .Where(p => GameDatabase.IsModFaction(p.Key)
                    ? p.Value > 0 && GameDatabase.MemberCount(p.Key) > 0
                    : EconomyRules.TraitActive(p.Key, p.Value))
                .Select(p => p.Key)
                .ToArray();
        }

        /// <summary>
        /// With no faction given and none active, a gold reward is returned instead. The id has the
        /// form "faction:kind", which ClaimVault and RewardLabel split apart.
        /// </summary>
        private Reward BonusReward(string faction = null)
        {
            var factions = ActiveBonusFactions();
            if (faction == null && factions.Length == 0) return VaultGoldReward();
            faction = faction ?? factions[random.Next(factions.Length)];
            var kind = VaultRules.BonusKinds[random.Next(VaultRules.BonusKinds.Length)];
            var label = VaultRules.BonusLabel(kind);
            return new Reward { Kind = "bonus", Id = faction + ":" + kind, Label = GameDatabase.FactionName(faction) + " · " + label };
        }

        private Reward VaultGoldReward()
        {
            return new Reward
            {
                Kind = "gold",
                Amount = EconomyRules.TreasuryGold(random.NextDouble(), random.Next(int.MaxValue)),
                Label = "金币"
            };
        }

        /// <summary>
        /// The outcome string picks the vault contents. random.Next(5, 7) yields a cost of 5 or 6.
        /// For fiveBonus, all five bonuses share one faction; if none is active, each BonusReward
        /// turns into gold. The default case gives four or five mixed rewards.
        /// </summary>
        private void RollVault()
        {
            Run.Vault.Clear();
            var outcome = Rules.RollTreasury(random.NextDouble());
            switch (outcome)
            {
                case "gold99": Run.Vault.Add(VaultGoldReward()); break;
                case "fiveGear": for (var i = 0; i < 5; i++) Run.Vault.Add(GearReward(false)); break;
                case "fiveBonus":
                    var active = ActiveBonusFactions();
                    var chosenFaction = active.Length == 0 ? null : active[random.Next(active.Length)];
                    for (var i = 0; i < 5; i++) Run.Vault.Add(BonusReward(chosenFaction));
                    break;
                case "twoStar56": Run.Vault.Add(CardReward(random.Next(5, 7), 2)); break;
                case "threeStar56": Run.Vault.Add(CardReward(random.Next(5, 7), 3)); break;
                case "highCost": Run.Vault.Add(CardReward(random.Next(2) == 0 ? 10 : 20)); break;
                case "twoStarHigh": Run.Vault.Add(CardReward(random.Next(2) == 0 ? 10 : 20, 2)); break;
                case "white": Run.Vault.Add(CardReward(999)); break;
                case "augment": Run.Vault.Add(new Reward { Kind = "augment", Label = "海克斯三选一" }); break;
                case "completed": Run.Vault.Add(GearReward(false)); break;
                case "radiant": Run.Vault.Add(GearReward(false, true)); break;
                case "emblem":
                    var gear = EmblemRules.RandomGear(random, 1)[0];
                    Run.Vault.Add(new Reward { Kind = "gear", Id = gear, Label = GearCatalog.Find(gear).Name });
                    break;
                default:
                    Run.Vault.Add(GearReward(random.NextDouble() < .5));
                    Run.Vault.Add(VaultGoldReward());
                    Run.Vault.Add(BonusReward(null));
                    Run.Vault.Add(CardReward(random.Next(3, 7)));
                    if (random.Next(2) == 0) Run.Vault.Add(GearReward(true));
                    break;
            }
        }

        /// <summary>
        /// Applies every reward, then clears the vault and its deadline. An augment reward opens a
        /// choice only after the vault is cleared. Bonuses other than ":copy" accumulate under
        /// their id; AdvanceAfterWin reads the ":payday" ones.
        /// </summary>
        public void ClaimVault()
        {
            if (!CanEdit() || !Run.PendingVault) return;
            var openAugment = false;
            foreach (var reward in Run.Vault)
            {
                switch (reward.Kind)
                {
                    case "gear": GrantGear(reward.Id); break;
                    case "gold": Run.Gold += reward.Amount; break;
                    case "card": GrantCard(reward.Id, reward.Stars); break;
                    case "bonus":
                        // Removing the last five characters strips ":copy", so "pirate:copy"
                        // copies matching cards once per Amount.
                        if (reward.Id != null && reward.Id.EndsWith(":copy", System.StringComparison.Ordinal))
                            for (var i = 0; i < reward.Amount; i++)
                                CopyTraitCards(reward.Id.Substring(0, reward.Id.Length - 5));
                        else
                        {
                            if (!Run.Bonuses.ContainsKey(reward.Id)) Run.Bonuses[reward.Id] = 0;
                            Run.Bonuses[reward.Id] += reward.Amount;
                        }
                        break;
                    case "augment": openAugment = true; break;
                }
            }
            Run.PendingVault = false;
            Run.Vault.Clear();
            Run.VaultDeadlineUtc = 0;
            if (openAugment) OfferAugments();
            Save();
            Bridge.RefreshAllowed();
            UpdateHud();
        }

        /// <summary>
        /// Matches cards by the unit's own faction or by the traits the bridge reports for that
        /// instance. The copies are appended and the roster is merged, and stacks that changed
        /// stars are reclaimed.
        /// </summary>
        private void CopyTraitCards(string trait)
        {
            var copies = VaultRules.CopyMatching(Run.Roster,
                card => GameDatabase.Find(card.UnitId)?.HasFaction(trait) == true ||
                        Bridge.InstanceTraits(card.Token).Contains(trait));
            if (copies.Count == 0) return;
            var before = Run.Roster.ToDictionary(card => card.Token, card => card.Stars);
            Run.Roster.AddRange(copies);
            var reclaim = Inventory.Merge(Run.Roster, Bridge.ProtectedCards, OnCardUpgrade);
            reclaim.AddRange(Run.Roster.Where(card =>
                before.ContainsKey(card.Token) && before[card.Token] != card.Stars)
                    .Select(card => card.Token));
            Bridge.ReclaimCards(reclaim);
        }

        /// <summary>
        /// Bonus labels are rebuilt from the id, split at the last colon, through FactionName and
        /// BonusLabel rather than taken from the stored Label.
        /// </summary>
        private string RewardLabel(Reward reward)
        {
            if (reward.Kind != "bonus" || string.IsNullOrEmpty(reward.Id)) return reward.Label;
            var separator = reward.Id.LastIndexOf(':');
            return separator < 0
                ? reward.Label
                : GameDatabase.FactionName(reward.Id.Substring(0, separator)) + " · " +
                  VaultRules.BonusLabel(reward.Id.Substring(separator + 1));
        }

        /// <summary>
        /// Dropping onto another unequipped gear combines the two: the dragged one is removed and
        /// the target becomes the result. Otherwise the bridge tries to equip at the screen
        /// position, and a failure shows the bridge's reason or a fallback hint.
        /// </summary>
        public void DropGear(string token, string targetGearToken, Vector2 pos)
        {
            if (!CanEdit() || Run.PendingVault) return;
            var gear = Run.Gear.FirstOrDefault(x => x.Token == token);
            if (gear == null || Bridge.IsEquipped(token)) return;
            if (!string.IsNullOrEmpty(targetGearToken) && targetGearToken != token)
            {
                var other = Run.Gear.FirstOrDefault(x => x.Token == targetGearToken);
                if (other == null || Bridge.IsEquipped(other.Token)) return;
                var combined = GearCatalog.Combine(gear.DefId, other.DefId);
                if (combined == null) { Notice("这两件装备不能合成。"); return; }
                Run.Gear.Remove(gear);
                other.DefId = combined;
            }
            else if (!Bridge.Equip(gear, pos))
            {
                Notice(Bridge.LastEquipFailure ?? "把装备拖到己方场上单位，或拖到另一件散件上。");
                return;
            }
            else NativeUiAudio.EquipmentPlaced();
            Save();
            UpdateHud();
        }

        /// <summary>
        /// Stores the text for the next HUD build and also shows it at once when a HUD exists.
        /// </summary>
        public void Notice(string text) { status = text; Hud?.Notify(text); }

        /// <summary>
        /// Builds the whole HudModel from RunData and the bridge on every call. The per-call caches
        /// are cleared first, so trait members and details reflect the current board. The heavy
        /// lists are only built when HudWorkRules says a visible panel needs them.
        /// </summary>
        public void UpdateHud()
        {
            if (Hud == null) return;
            UiText.Refresh();
            if (InEncounter) Bridge.RefreshGold();
            memberViews.Clear();
            traitDetails.Clear();
            if (!InEncounter && UnityEngine.SceneManagement.SceneManager.GetSceneByName("MainMenu").isLoaded)
            {
                Bridge.InjectMenu();
            }
            var m = new HudModel
            {
                Menu = MenuOpen, FreeSetup = freeSetup, Selling = selling,
                HasRun = Run != null && !Run.Dead && !Run.Completed &&
                         FinaleRules.IsValidEncounter(Run.Stage, Run.Round, Run.FinaleStage),
                Completed = Run != null && Run.Completed,
                Visible = HudWorkRules.EncounterVisible(
                    InEncounter, Bridge.PlacementLayoutReady, InBattle,
                    Run != null && Run.Settled),
                Fighting = InBattle || (Run != null && Run.Settled),
                InBattle = InBattle || (Run != null && Run.Settled) || (InEncounter && !Bridge.Ready),
                Status = status, CoinIcon = GameDatabase.CoinIcon
            };
            if (Run != null)
            {
                m.ContinueLabel = Run.Completed
                    ? "已通关"
                    : !FinaleRules.IsValidEncounter(Run.Stage, Run.Round, Run.FinaleStage)
                        ? "存档关卡超出范围"
                        : "继续 · " + Run.Health + "血 · " + Run.Stage + "-" + Run.Round;
                m.Header = "回合 " + Run.Stage + "-" + Run.Round + "    生命 " + Run.Health + " / " + Run.MaxHealth;
                m.Economy = "等级 " + Run.Level + "  经验 " + Run.Experience + "/" + Rules.XpNeeded(Run.Level) +
                            "  人数 " + Bridge.PlayerCount + "/" + Bridge.UnitLimit + "    金币 " + Run.Gold;
                m.Health = Run.Health; m.MaxHealth = Run.MaxHealth; m.RoundText = "回合 " + Run.Stage + "-" + Run.Round;
                m.FreeRolls = Run.FreeRolls;
                m.XpUsesHealth = Has("cruel_pact");
                m.XpCost = m.XpUsesHealth ? 6 : 4;
                m.CanBuyXp = CanBuyExperience();
                m.LevelInfo = (UiText.LanguageKey == "LANG_CH" ? Run.Level + "级" : UiText.Text("等级 ") + Run.Level) +
                              "      " + Run.Experience + "/" + (Run.Level >= 40 ? "满级" : Rules.XpNeeded(Run.Level).ToString());
                m.PopulationInfo = "人数 " + Bridge.PlayerCount + " / " + (Run.FreeMode && Run.FreeUnlimitedPlacement ? "∞" : Bridge.UnitLimit.ToString());
                m.GoldText = Run.FreeMode && Run.FreeInfiniteGold ? "∞" : Run.Gold.ToString();
                m.Locked = Run.Locked; m.Vault = Run.PendingVault;
                // Seconds left before auto-claim, floored at 0. Before a deadline exists it shows
                // 60, matching the deadline PlacementReady sets.
                m.VaultSeconds = Run.VaultDeadlineUtc > 0 ? System.Math.Max(0f, (float)System.TimeSpan.FromTicks(Run.VaultDeadlineUtc - System.DateTime.UtcNow.Ticks).TotalSeconds) : 60f;
                if (HudWorkRules.NeedsRunLists(m.Menu, m.FreeSetup, m.Visible, m.Fighting))
                {
                // One color per entry of the shop weights, matched by position, so this array must
                // be at least as long as the weights list.
                var colors = new[] { "#BDBDBD", "#4ED65C", "#45B2FF", "#BD68EC", "#F8D24A", "#FF9B42", "#FF4D4D", "#E32C64", "#FFFFFF" };
                var odds = Rules.ShopWeights(AugmentRules.ShopLevel(Run.Level, Has("high_end_shopping")));
                // Each weight is shown as a percentage with at most one decimal, for example 0.355
                // as "35.5%".
                m.Odds = string.Join("  ", odds.Select((p, i) => "<color=" + colors[i] + ">" + (p * 100).ToString("0.#") + "%</color>"));
                if (Run.PendingVault)
                    foreach (var reward in Run.Vault)
                    {
                        var unit = reward.Kind == "card" ? GameDatabase.Find(reward.Id) : null;
                        var gear = reward.Kind == "gear" ? GearCatalog.Find(reward.Id) : null;
                        // A bonus reward's faction is the part of its id before the first colon,
                        // which is used for the icon.
                        var bonusFaction = reward.Kind == "bonus" && reward.Id != null ? reward.Id.Split(':')[0] : null;
                        var icon = bonusFaction != null ? GameDatabase.TraitIcon(bonusFaction) : null;
                        if (unit != null)
                        {
                            GameDatabase.FactionIcons.TryGetValue(unit.Faction, out icon);
                        }
                        m.Offers.Add(new SlotView { Id = reward.Id, Name = gear?.Name ?? RewardLabel(reward),
                            Subtitle = gear != null ? GearAttributes(gear) : reward.Kind == "gold" ? reward.Amount + "金币" : "免费领取",
                            Description = gear?.Description,
                            Icon = unit?.Icon ?? (gear != null ? GameDatabase.GearIcon(reward.Id) : reward.Kind == "bonus" ? icon : reward.Kind == "gold" ? GameDatabase.CoinIcon : null),
                            UnitCard = unit != null,
                            ItemCard = gear != null,
                            GearComponent = gear != null && gear.Component,
                            Radiant = gear != null && gear.Radiant,
                            Stars = reward.Stars, Price = 0,
                            FactionName = unit == null ? null : GameDatabase.FactionName(unit.Faction),
                            FactionIcon = icon,
                            FactionColor = UiPalette.Faction(unit != null ? unit.Faction : null),
                            Color = unit != null ? UiPalette.Quality(unit.Cost) : gear != null && gear.Radiant ? new Color(1, .85f, .25f) : Color.white });
                    }
                else
                    foreach (var o in Run.Shop)
                    {
                        var unit = GameDatabase.Find(o.UnitId);
                        Sprite factionIcon = null;
                        if (unit != null)
                        {
                            GameDatabase.FactionIcons.TryGetValue(unit.Faction, out factionIcon);
                        }
                        m.Offers.Add(new SlotView { Id = o.UnitId, Name = o.Bought ? "已购买" : unit?.Name ?? "单位",
                            Subtitle = o.Bought ? "" : o.Cost + "金币",
                            Icon = o.Bought ? null : unit?.Icon,
                            UnitCard = !o.Bought, Purchased = o.Bought, Stars = o.Stars, Price = o.Cost,
                            FactionName = unit == null ? null : GameDatabase.FactionName(unit.Faction),
                            Color = UiPalette.Quality(o.Cost),
                            FactionColor = UiPalette.Faction(unit != null ? unit.Faction : null),
                            FactionIcon = o.Bought ? null : factionIcon,
                            Enabled = !o.Bought && !(Run.Gold < o.Cost) });
                    }
                // Unit offers not yet bought get trait badges, and the first badge sets their
                // category and faction display.
                foreach (var offer in m.Offers)
                    if (offer.UnitCard && !offer.Purchased) SetUnitBadges(offer, GameDatabase.Find(offer.Id));
                // Equipped gear is left out, so only loose gear appears in the bench list.
                foreach (var gear in Run.Gear.Where(g => !Bridge.IsEquipped(g.Token)))
                {
                    var def = GearCatalog.Find(gear.DefId);
                    if (def != null)
                        m.Gear.Add(new SlotView { Id = gear.Token, GearDefId = def.Id, Name = def.Name,
                            Subtitle = GearAttributes(def), Description = def.Description,
                            ItemCard = true, GearComponent = def.Component, Radiant = def.Radiant,
                            Icon = GameDatabase.GearIcon(gear.DefId),
                            Color = def.Radiant ? new Color(1, .85f, .25f) : Color.white });
                }
                // Bench entries carry a gear token and vault offers carry a definition id, so a
                // token lookup decides which id is passed to the catalog. Recipe icons are then
                // filled in for both.
                foreach (var item in m.Gear.Concat(m.Offers.Where(x => x.ItemCard)))
                {
                    var gear = Run.Gear.FirstOrDefault(g => g.Token == item.Id);
                    var def = GearCatalog.Find(gear == null ? item.Id : gear.DefId);
                    if (def == null) continue;
                    item.ResultIcon = item.Icon;
                    if (def.RecipeA != null) item.RecipeA = GameDatabase.GearIcon(def.RecipeA);
                    if (def.RecipeB != null) item.RecipeB = GameDatabase.GearIcon(def.RecipeB);
                }
                if (HudWorkRules.NeedsSales(m.Selling, m.Menu, m.FreeSetup, m.Visible, m.Fighting))
                {
                    BuildSaleViews(m);
                }
                // Live counts are used during an encounter, otherwise the snapshot from the last
                // battle start.
                var traits = InEncounter ? Bridge.TraitCounts(player: true) : Run.LastTraits;
                // Active non-mod traits come first, then higher counts. Within that, regular
                // traits come before secret and legacy, which come before classes.
                foreach (var item in traits.Where(x => x.Value > 0)
                    .OrderByDescending(x => !GameDatabase.IsModFaction(x.Key) && TraitEnabled(x.Key, x.Value)).ThenByDescending(x => x.Value)
                    .ThenBy(x => ClassRules.IsClass(x.Key) ? 2 : x.Key == "secret" || x.Key == "legacy" ? 1 : 0))
                {
                    var icon = GameDatabase.TraitIcon(item.Key);
                    m.Traits.Add(new SlotView { Id = item.Key, Name = GameDatabase.FactionName(item.Key), Count = item.Value,
                        TraitConditionMet = item.Key != "monarch" || Bridge.MonarchEnabled(player: true),
                        ActivationCount = GameDatabase.IsModFaction(item.Key)
                            ? GameDatabase.MemberCount(item.Key)
                            : TraitRules.FirstThreshold(item.Key),
                        Maxed = !GameDatabase.IsModFaction(item.Key) && TraitEnabled(item.Key, item.Value) &&
                                TraitRules.Maxed(item.Key, item.Value),
                        FactionColor = UiPalette.Faction(item.Key),
                        Subtitle = GameDatabase.IsModFaction(item.Key)
                            ? item.Value + "/" + GameDatabase.MemberCount(item.Key)
                            : TraitText.Progress(item.Key, item.Key == "monarch" && !Bridge.MonarchEnabled(player: true)
                                ? 0 : item.Value),
                        Description = TraitDetails(item.Key),
                        Members = MembersFor(item.Key),
                        Icon = icon, Color = GameDatabase.IsModFaction(item.Key) || TraitEnabled(item.Key, item.Value) ? Color.white : Color.gray });
                }
                // Canonical ids are deduplicated, so duplicate augment entries show as one entry.
                foreach (var id in Run.Augments.Select(AugmentCatalog.CanonicalId).Distinct())
                {
                    var def = AugmentCatalog.Find(id);
                    if (def != null) m.Augments.Add(new SlotView{ Id=id, Name=def.Name, Description=def.Description, Color=AugmentColor(def.Tier) });
                }
                m.ChoiceTitle = Run.ChoiceKind == "augment" ? "选择海克斯强化" : "免费卡牌 · 五选一";
                // Augment choices show reroll availability and remaining rerolls. A missing count
                // entry is treated as 0 rerolls used.
                for (var index = 0; index < Run.PendingChoices.Count; index++)
                {
                    var id = Run.PendingChoices[index];
                    if (Run.ChoiceKind == "augment")
                    {
                        var augment = AugmentCatalog.Find(id);
                        if (augment != null) m.Choices.Add(new ChoiceView { Id=id, Name=augment.Name, Description=augment.Description, Tier=augment.Tier, Icon=augment.EmblemTrait == null ? null : GameDatabase.TraitIcon(augment.EmblemTrait), Color=AugmentColor(augment.Tier),
                            CanReroll = CanRerollChoice(index),
                            RerollsRemaining = AugmentRerollRules.Remaining(index < Run.ChoiceRerollCounts.Count ? Run.ChoiceRerollCounts[index] : 0) });
                    }
                    else
                    {
                        var unit = GameDatabase.Find(id);
                        if (unit != null)
                        {
                            Sprite choiceFactionIcon;
                            GameDatabase.FactionIcons.TryGetValue(unit.Faction, out choiceFactionIcon);
                            m.Choices.Add(new ChoiceView { Id=id, Name=unit.Name, Description=unit.Cost + "费 · " + GameDatabase.FactionName(unit.Faction), Icon=unit.Icon,
                                UnitCard=true,
                                FactionName=GameDatabase.FactionName(unit.Faction),
                                FactionIcon=choiceFactionIcon,
                                FactionColor=UiPalette.Faction(unit.Faction),
                                Color=UiPalette.Quality(unit.Cost) });
                        }
                    }
                }
                // Unit choices are enriched afterwards with their bonus component icon and full
                // trait badges. The description is rebuilt to list every trait name, not just the
                // primary faction.
                foreach (var choice in m.Choices)
                {
                    if (choice.UnitCard)
                    {
                        var unit = GameDatabase.Find(choice.Id);
                        if (unit != null)
                        {
                            string choiceGear;
                            if (Run.PickComponents.TryGetValue(choice.Id, out choiceGear))
                                choice.BonusGearIcon = GameDatabase.GearIcon(choiceGear);
                            choice.FactionBadges = UnitBadges(unit);
                            if (choice.FactionBadges.Count > 0)
                            {
                                var badge = choice.FactionBadges[0];
                                choice.FactionName = badge.Name;
                                choice.FactionIcon = badge.Icon;
                                choice.FactionColor = badge.Color;
                            }
                            choice.Description = unit.Cost + "费 · " + string.Join(" / ",
                                choice.FactionBadges.Select(f => f.Name));
                        }
                    }
                }
                }
            }
            Hud.Render(m);
        }

        /// <summary>
        /// Unprotected stacks are grouped under "unitId|stars" keys, the same format Sell accepts.
        /// Equipped units come from the bridge as "instance:" views. Only views that resolve to a
        /// card and a known unit become sale cards.
        /// </summary>
        private void BuildSaleViews(HudModel m)
        {
            var protectedTokens = Bridge.ProtectedCards;
            var grouped = Run.Roster.Where(x => !protectedTokens.Contains(x.Token))
                .GroupBy(x => x.UnitId + "|" + x.Stars).ToDictionary(g => g.Key, g => g.ToList());
            var cards = Run.Roster.Where(x => !string.IsNullOrEmpty(x.Token))
                .GroupBy(card => card.Token)
                .ToDictionary(group => group.Key, group => group.First());
            var units = GameDatabase.Units.ToDictionary(u => u.Id);
            foreach (var pair in grouped)
            {
                var first = pair.Value[0];
                NativeUnit def; units.TryGetValue(first.UnitId, out def);
                m.Owned.Add(new SlotView { Id = pair.Key, Name = def?.Name ?? "单位", Icon = def?.Icon,
                    Subtitle = first.Stars + "星 ×" + pair.Value.Count + " · 右键出售" });
            }
            foreach (var view in Bridge.EquippedViews()) m.Owned.Add(view);
            foreach (var view in m.Owned)
            {
                CardStack card = null;
                var instance = view.Id.StartsWith("instance:");
                if (instance) cards.TryGetValue(view.Id.Substring(9), out card);
                else { List<CardStack> pile; if (grouped.TryGetValue(view.Id, out pile)) card = pile[0]; }
                NativeUnit unit;
                if (card != null && units.TryGetValue(card.UnitId, out unit))
                {
                    view.Category = unit.Faction;
                    view.FactionName = GameDatabase.FactionName(unit.Faction);
                    view.Price = Rules.SalePrice(unit.Cost, card.Stars);
                    view.UnitCard = true;
                    view.Stars = card.Stars;
                    view.Color = UiPalette.Quality(unit.Cost);
                    view.FactionColor = UiPalette.Faction(unit.Faction);
                    GameDatabase.FactionIcons.TryGetValue(unit.Faction, out view.FactionIcon);
                    SetUnitBadges(view, unit);
                    // Description captures the old subtitle before the next line overwrites it.
                    view.Description = card.Stars + "星 · " + view.Subtitle;
                    view.Subtitle = instance ? card.Stars + "星 · 已装备" : card.Stars + "星 ×" + grouped[view.Id].Count;
                    view.Enabled = CanEdit() && !Run.PendingVault;
                    m.SaleCards.Add(view);
                }
            }
            // Sale factions are ordered by their position in HeartFactions. Keys not in that list
            // get index -1 from Array.IndexOf and so sort first.
            foreach (var key in m.SaleCards.SelectMany(x => x.FactionBadges)
                .Select(x => x.Id).Distinct()
                .OrderBy(x => System.Array.IndexOf(AugmentCatalog.HeartFactions, x)))
                m.SaleFactions.Add(new SlotView { Id = key, Name = GameDatabase.FactionName(key),
                    Icon = GameDatabase.TraitIcon(key), FactionColor = UiPalette.Faction(key),
                    Description = TraitDetails(key), Members = MembersFor(key) });
        }

        /// <summary>
        /// Members are every unit with the trait, plus, during an encounter, units the bridge
        /// reports as emblem holders. They are deduplicated by id, ordered by cost and then name,
        /// and cached until the next UpdateHud.
        /// </summary>
        private List<TraitMemberView> MembersFor(string key)
        {
            List<TraitMemberView> cached;
            if (memberViews.TryGetValue(key, out cached)) return cached;
            cached = GameDatabase.Units
                .Where(u => u.HasFaction(key))
                .Concat(InEncounter ? Bridge.EmblemMembers(key) : Enumerable.Empty<NativeUnit>())
                .GroupBy(u => u.Id).Select(g => g.First())
                .OrderBy(u => u.Cost).ThenBy(u => u.Name)
                .Select(u => new TraitMemberView {
                    Id = u.Id, Name = u.Name, Icon = u.Icon,
                    Active = InEncounter && Bridge.IsDeployed(u.Id, key),
                    Color = UiPalette.Faction(key)
                }).ToList();
            memberViews[key] = cached;
            return cached;
        }

        /// <summary>
        /// Monarch also needs the bridge's player-side condition. Every other trait depends only on
        /// its count.
        /// </summary>
        private bool TraitEnabled(string key, int count)
        {
            return EconomyRules.TraitActive(key, count) &&
                   (key != "monarch" || Bridge.MonarchEnabled(player: true));
        }

        /// <summary>
        /// Mod factions get no text. Renaissance text comes from the bridge. Monarch is described
        /// with a count of 0 while its condition is unmet, and results are cached per HUD build.
        /// </summary>
        private string TraitDetails(string key)
        {
            if (GameDatabase.IsModFaction(key)) return "";
            string cached;
            if (traitDetails.TryGetValue(key, out cached)) return cached;
            var counts = InEncounter ? Bridge.TraitCounts(player: true) : Run?.LastTraits;
            var count = 0;
            if (counts != null) counts.TryGetValue(key, out count);
            cached = key == "renaissance" ? Bridge.RenaissanceDetails() :
                TraitText.Description(key, key == "monarch" && !Bridge.MonarchEnabled(player: true) ? 0 : count);
            traitDetails[key] = cached;
            return cached;
        }

        /// <summary>
        /// An explicit trait list overrides the unit's own keys. Empty and repeated keys are
        /// dropped, and a null unit yields an empty list.
        /// </summary>
        private List<FactionBadgeView> UnitBadges(NativeUnit unit, IEnumerable<string> traits = null)
        {
            var result = new List<FactionBadgeView>();
            if (unit == null) return result;
            foreach (var key in (traits ?? unit.TraitKeys).Where(key => !string.IsNullOrEmpty(key)).Distinct())
            {
                Sprite icon;
                GameDatabase.FactionIcons.TryGetValue(key, out icon);
                result.Add(new FactionBadgeView { Id = key, Name = GameDatabase.FactionName(key),
                    Icon = icon, Color = UiPalette.Faction(key), Description = TraitDetails(key),
                    Members = MembersFor(key) });
            }
            return result;
        }

        /// <summary>
        /// Instance views use the bridge's traits for that token, so equipment-granted traits
        /// appear. The first badge supplies the view's category, name, icon and color.
        /// </summary>
        private void SetUnitBadges(SlotView view, NativeUnit unit)
        {
            view.FactionBadges = UnitBadges(unit, view.Id != null && view.Id.StartsWith("instance:")
                ? Bridge.InstanceTraits(view.Id.Substring(9)) : null);
            if (view.FactionBadges.Count == 0) return;
            var first = view.FactionBadges[0];
            view.Category = first.Id; view.FactionName = first.Name;
            view.FactionIcon = first.Icon; view.FactionColor = first.Color;
        }

        /// <summary>
        /// Tiers other than prismatic and gold fall back to the grey color.
        /// </summary>
        private static Color AugmentColor(string tier)
        {
            switch (tier)
            {
                case "prismatic": return new Color(.72f, .6f, 1f);
                case "gold": return new Color(1f, .8f, .3f);
            }
            return new Color(.66f, .68f, .72f);
        }

        /// <summary>
        /// Returns the gear's description as its attribute line, or an empty string for a null
        /// definition.
        /// </summary>
        private static string GearAttributes(GearDef d)
        {
            return d == null ? "" : d.Description;
        }
    }
}
