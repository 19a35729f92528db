/*
 * Harmony patches that hand the game's placement, budget, roster UI and battle flow to the running
 * GameController, but only while Scope.Active holds; otherwise each patch lets the original behave
 * as usual. During an encounter, the faction bar and unit list show only roster-owned units, and
 * placement is approved by the bridge. Blue costs are zeroed, and the unit cap comes from the
 * bridge. Spawns, removals, completed placement and battle results are reported back to the
 * controller. Once a run is settled, re-entering placement is turned into a next-frame
 * continuation.
 */
namespace TabsTeamfightTactics.Next;

using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Workshop;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Budget;
using HarmonyLib;
using TFBGames;

static class Scope {
    /// <summary>
    /// Yields null when the plugin has no instance, so every patch that reads through here
    /// tolerates an uninitialised plugin.
    /// </summary>
    internal static GameController C => MainPlugin.Instance == null ? null : MainPlugin.Instance.Controller;
    /// <summary>
    /// The gate every patch checks first; all four conditions must hold, and Bridge.CurrentCampaign
    /// is read as a plain bool.
    /// </summary>
    internal static bool Active => C != null && C.InEncounter && C.Run != null && C.Bridge.CurrentCampaign;
    internal static void Error(Exception e) => MainPlugin.Log.LogError(e);
}

[HarmonyPatch(typeof(UnitButton), nameof(UnitButton.OnPointerClick))]
static class NativeRosterSellPatch {
    static void Postfix(UnitButton __instance, UnityEngine.EventSystems.PointerEventData eventData) {
        // Only right clicks during an active encounter sell; a button without a StarRosterTag is
        // ignored, and the first unprotected stack with the same unit and star level and a
        // positive count is sold by its token.
        if (!Scope.Active || eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Right) return;
        var id = GameDatabase.Id(__instance.UnitID);
        var tag = __instance.GetComponent<StarRosterTag>();
        if (tag == null) return;
        var stack = Scope.C.Run.Roster.FirstOrDefault(x => x.UnitId == id && x.Stars == tag.Stars && x.Count > 0 && !Scope.C.Bridge.ProtectedCards.Contains(x.Token));
        if (stack != null) Scope.C.Sell("instance:" + stack.Token);
    }
}

[HarmonyPatch(typeof(PlacementFactionBar), nameof(PlacementFactionBar.Spawn), typeof(Faction[]), typeof(bool))]
static class OwnedFactionBarPatch {
    /// <summary>
    /// Replaces the bar's factions with those keyed by any faction of an owned unit; a unit unknown
    /// to GameDatabase.Find contributes no keys, and allowEdit is forced off.
    /// </summary>
    static void Prefix(ref Faction[] factions, ref bool allowEdit) {
        if (!Scope.Active) return;
        var owned = new HashSet<string>(Scope.C.Run.Roster.Where(x => x.Count > 0)
            .SelectMany(x => GameDatabase.Find(x.UnitId)?.FactionKeys ?? Array.Empty<string>()));
        factions = GameDatabase.Factions.Where(p => p.Value != null && owned.Contains(p.Key)).Select(p => p.Value).ToArray();
        allowEdit = false;
    }
    static void Postfix(PlacementFactionBar __instance) {
        // Hides the expand button so the full faction list cannot be reached from the bar.
        if (Scope.Active && __instance.expandFactionButton != null) __instance.expandFactionButton.gameObject.SetActive(false);
    }
}

[HarmonyPatch(typeof(ExpandedFactionUI), nameof(ExpandedFactionUI.BlockExpandedFactionUIOpen))]
static class BlockExpandedFactionsPatch {
    /// <summary>
    /// Skips the original and reports the expanded faction UI as blocked.
    /// </summary>
    static bool Prefix(ref bool __result) {
        if (!Scope.Active) return true;
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(PlacementUI), "RedrawFactionUnits")]
static class OwnedFactionUnitsPatch {
    /// <summary>
    /// Clearing the layout, the id list and the coming-soon marker happens before the null check,
    /// so a missing faction leaves an empty list. One element is added per distinct owned star
    /// level, ascending, for units sorted by NativeCost then Id. The index i ties each element to
    /// its slot in ___m_unitIDs, so a unit owned at stars 1 and 2 takes two consecutive slots with
    /// the same GUID. The last argument flags whether the bridge still has that unit and star left
    /// to place.
    /// </summary>
    static bool Prefix(PlacementUI __instance, Faction faction, List<DatabaseID> ___m_unitIDs, UnityEngine.GameObject ___m_ComingSoon) {
        if (!Scope.Active) return true;
        var layout = (UILayoutGroup)AccessTools.Field(typeof(PlacementUI), "unitLayoutGroup").GetValue(__instance);
        layout.ClearElements();
        ___m_unitIDs.Clear();
        ___m_ComingSoon.SetActive(false);
        if (faction == null || faction.Entity == null) return false;
        string factionKey = GameDatabase.FactionKey(faction);
        var stars = Scope.C.Run.Roster.Where(x => x.Count > 0).GroupBy(x => x.UnitId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Stars).Distinct().OrderBy(x => x).ToArray());
        foreach (var blueprint in GameDatabase.Units.Where(u => u.HasFaction(factionKey))
            .OrderBy(u => u.NativeCost).ThenBy(u => u.Id).Select(u => u.Blueprint))
            if (blueprint != null && stars.TryGetValue(GameDatabase.Id(blueprint.Entity.GUID), out var owned))
                foreach (var star in owned) {
                    int i = ___m_unitIDs.Count;
                    ___m_unitIDs.Add(blueprint.Entity.GUID);
                    layout.AddElement(new StarRosterData(blueprint, __instance, star, i, Scope.C.Bridge.Remaining(GameDatabase.Id(blueprint.Entity.GUID), star) > 0));
                }
        return false;
    }
}

[HarmonyPatch(typeof(PlacementUI), nameof(PlacementUI.UnitSelectionWithController))]
static class EmptyRosterControllerPatch {
    static bool Prefix(List<DatabaseID> ___m_unitIDs, ref DatabaseID? __result) {
        // With no owned units listed, returns null instead of running the original; otherwise the
        // original runs.
        if (!Scope.Active || ___m_unitIDs.Count > 0) return true;
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(UnitPlacementBrush), "PlaceUnitInternal")]
static class OwnershipPatch {
    /// <summary>
    /// The previous PlacementReference goes into __state before the Active check, so the finalizer
    /// can restore it even when the patch does nothing. CanPlace decides whether the original
    /// placement runs.
    /// </summary>
    static bool Prefix(UnitBlueprint blueprint, Team team, bool campaignUnit, WinConditions.RuntimeReference runtimeReference, out string __state) {
        __state = GameBridge.PlacementReference;
        if (!Scope.Active) return true;
        GameBridge.PlacementReference = runtimeReference == null ? null : runtimeReference.Guid.ToString();
        return Scope.C.Bridge.CanPlace(blueprint, team, campaignUnit);
    }
    /// <summary>
    /// Runs whether or not placement threw, putting back the saved reference and rethrowing any
    /// exception unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception, string __state) { GameBridge.PlacementReference = __state; return __exception; }
}

[HarmonyPatch(typeof(TABSCampaignLevelAsset), nameof(TABSCampaignLevelAsset.IsAllowed))]
static class AllowedPatch {
    static void Postfix(TABSCampaignLevelAsset __instance, UnitBlueprint unit, ref bool __result) {
        // For levels the bridge owns, the original answer is discarded: a unit is allowed exactly
        // when some roster stack with a positive count holds it.
        if (Scope.Active && Scope.C.Bridge.OwnsLevel(__instance) && unit != null && unit.Entity != null)
            __result = Scope.C.Run.Roster.Any(x => x.Count > 0 && x.UnitId == GameDatabase.Id(unit.Entity.GUID));
    }
}

[HarmonyPatch]
static class BudgetPatch {
    /// <summary>
    /// Methods missing from BattleBudget are dropped so patching still succeeds with the ones
    /// found.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() => new[] { "CanAfford", "SpendAmount", "ReturnAmount" }
        .Select(n => AccessTools.Method(typeof(BattleBudget), n)).Where(m => m != null);
    /// <summary>
    /// Zeroes the second argument of each budget call (position 1, counting from zero) for Blue, so
    /// Blue placement never spends budget.
    /// </summary>
    static void Prefix(Team team, ref int __1) { if (Scope.Active && team == Team.Blue) __1 = 0; }
}

[HarmonyPatch(typeof(MaxUnitsController), nameof(MaxUnitsController.GetMaxUnits))]
static class PopulationPatch {
    static bool Prefix(ref int? __result) {
        if (!Scope.Active) return true;
        // Null is returned only in free mode with unlimited placement; every other case uses the
        // bridge's UnitLimit.
        __result = Scope.C.Run.FreeMode && Scope.C.Run.FreeUnlimitedPlacement ? null : Scope.C.Bridge.UnitLimit;
        return false;
    }
}

[HarmonyPatch(typeof(BaseGameMode), nameof(BaseGameMode.OnUnitSpawned))]
static class SpawnedPatch {
    /// <summary>
    /// Exceptions are logged instead of escaping into the game's spawn handling.
    /// </summary>
    static void Postfix(Unit unit, Team team) { if (Scope.Active) try { Scope.C.Bridge.Spawned(unit, team); } catch (Exception e) { Scope.Error(e); } }
}

[HarmonyPatch(typeof(UnitPlacementBrush), "RemoveUnitInternal")]
static class RemovedPatch {
    static void Prefix(Unit unit) { if (Scope.Active) Scope.C.Bridge.Removed(unit); }
}

[HarmonyPatch(typeof(BaseGameMode), nameof(BaseGameMode.DonePlacingUnits))]
static class PlacementReadyPatch {
    /// <summary>
    /// Records the team's placed flag as it stood before the original ran; teams other than Blue
    /// and Red give false.
    /// </summary>
    static void Prefix(Team team, bool ___m_redUnitsPlaced, bool ___m_blueUnitsPlaced, out bool __state) =>
        __state = team == Team.Blue ? ___m_blueUnitsPlaced : team == Team.Red && ___m_redUnitsPlaced;
    static void Postfix(BaseGameMode __instance, bool __state) {
        // Only calls PlacementCompleted when that earlier flag was set and this mode is the one
        // the bridge tracks.
        if (__state && Scope.Active && Scope.C.Bridge.Mode == __instance) Scope.C.Bridge.PlacementCompleted();
    }
}

[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.EnterBattleState))]
static class StartBattlePatch {
    /// <summary>
    /// Returning false cancels entering battle whenever the controller refuses to start.
    /// </summary>
    static bool Prefix() => !Scope.Active || Scope.C.CanStart();
}

[HarmonyPatch(typeof(CampaignGameMode), "OnWinnerDecided")]
static class ResultPatch {
    static void Postfix(Team winningTeam) { if (Scope.Active) try { Scope.C.BattleEnded(winningTeam == Team.Blue); } catch (Exception e) { Scope.Error(e); } }
}

[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.EnterPlacementState))]
static class ReplayPlacementPatch {
    /// <summary>
    /// Leaving an unsettled battle for placement prepares a replay before the placement state is
    /// entered.
    /// </summary>
    static void Prefix() { if (Scope.Active && Scope.C.InBattle && !Scope.C.Run.Settled) Scope.C.Bridge.PrepareReplay(); }
}

[HarmonyPatch(typeof(CampaignGameMode), nameof(CampaignGameMode.OnEnterPlacementState))]
static class ContinuePatch {
    /// <summary>
    /// Set while a continuation is pending, so repeated entries before the next frame are
    /// swallowed.
    /// </summary>
    static bool continuing;
    /// <summary>
    /// A settled run clears the match-over and player-won state, releases time and then defers
    /// ContinueFromResult by a frame instead of entering placement. If any step throws, the guard
    /// is reset, the error is logged and the original runs.
    /// </summary>
    static bool Prefix(CampaignGameMode __instance) {
        if (!Scope.Active || !Scope.C.Run.Settled) return true;
        if (continuing) return false;
        continuing = true;
        try {
            __instance.MatchOver = false;
            AccessTools.Field(typeof(CampaignGameMode), "m_playerWonMatch")?.SetValue(__instance, false);
            __instance.TimeService.Unlock(); __instance.TimeService.UnPause(); __instance.TimeService.SetState(1f, 0f, true);
            MainPlugin.Instance.StartCoroutine(NextFrame());
            return false;
        } catch (Exception e) { continuing = false; Scope.Error(e); return true; }
    }
    static System.Collections.IEnumerator NextFrame() {
        yield return null;
        // The finally clears the guard even if ContinueFromResult throws, so later continuations
        // are not blocked.
        try { Scope.C.ContinueFromResult(); } finally { continuing = false; }
    }
}
