/*
 * Hides the overlay only when a placement UI exists and some escape or settings menu is open; the
 * legacy handler's menu flags count only when that handler exists.
 */
namespace TabsTeamfightTactics.Next;

using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.Multiplayer;
using TMPro;
using UnityEngine;

public static class NativeMenuState {
    public static bool ShouldHide(bool hasPlacementUi, bool placementEscapeOpen,
        bool hasLegacyHandler, bool legacyInMenu, bool legacyInSettings,
        bool escapeComponentOpen, bool settingsComponentOpen) =>
        hasPlacementUi && (placementEscapeOpen || (hasLegacyHandler && (legacyInMenu || legacyInSettings))
            || escapeComponentOpen || settingsComponentOpen);
}
