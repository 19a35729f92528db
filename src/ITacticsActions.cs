/*
 * Declares the commands a tactics-mode controller must accept: opening and closing the mode, sales
 * and free-mode screens, shop purchases, rerolls, locking, choices, vault claims, selling,
 * unequipping and gear drops, with UnityEngine supplying DropGear's Vector2 screen position.
 */
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    public interface ITacticsActions
    {
        void OpenMode();
        void CloseMode();
        void NewGame();
        void ContinueGame();
        void Buy(int index);
        void Refresh();
        void BuyExperience();
        void ToggleLock();
        void Choose(string id);
        void ClaimVault();
        void Sell(string unitKey);
        void Unequip(string instanceKey);
        void OpenSales();
        void CloseSales();
        void OpenFreeMode();
        void CloseFreeMode();
        void StartFreeMode(FreeModeOptions options);
        void RerollChoice(int index);
        void DropGear(string token, string targetGearToken, Vector2 screenPosition);
    }
}
