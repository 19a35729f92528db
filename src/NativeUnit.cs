using System;

namespace TabsTeamfightTactics.Next {
    // A native TABS unit, bridged in as-is. Cost is a deterministic derived tier (1..5) seeded
    // from the native spawn cost so the TFT economy works, with the native blueprint cost kept
    // only as the deterministic tie-break for unpinned units. Icon is a native TABS button
    // sprite resolved by the loader; each shop card falls back to a helmet glyph when it is null.
    public sealed class NativeUnit {
        public string Id;
        public string Name;
        public string Faction;
        public int Cost;
        public int NativeCost;
        public bool Modded;
        public Landfall.TABS.UnitBlueprint Blueprint;
        public UnityEngine.Sprite Icon;
        // Base faction + class traits: Faction is the base faction key kept for display/legacy
        // use; TraitKeys is the full faction + class set. Unset traits fall back to the single faction.
        private string[] factionKeys;
        private string[] traitKeys;
        /// <summary>
        /// When unset, each read builds a fresh one-element array, so edits to it are lost;
        /// assigning null restores the fallback.
        /// </summary>
        public string[] FactionKeys { get { return factionKeys ?? new[] { Faction }; } set { factionKeys = value; } }
        /// <summary>
        /// Falls through to FactionKeys, so this never returns null.
        /// </summary>
        public string[] TraitKeys { get { return traitKeys ?? FactionKeys; } set { traitKeys = value; } }
        /// <summary>
        /// Searches TraitKeys, so class keys match as well as faction keys; with nothing set, only
        /// Faction matches.
        /// </summary>
        public bool HasFaction(string key) { return Array.IndexOf(TraitKeys, key) >= 0; }
        // Defaults to true so a record missing this field is shop-eligible.
        public bool ShopEligible = true;
        // Class keys only (faction excluded).
        public string[] ClassKeys = Array.Empty<string>();
    }
}
